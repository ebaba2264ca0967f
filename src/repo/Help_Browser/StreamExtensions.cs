/*
 * Holds loops that read, receive or send until the requested count is reached or a call returns
 * nothing. Also holds writers for variable-length integers in 7-bit groups. SocketChannel exposes
 * a socket as an IBufferStream whose reads and writes use those full-count loops. ChannelStream
 * exposes any IBufferStream as a non-seekable Stream.
 */
using System;
using System.IO;
using System.Net.Sockets;

public static class IoExtensions
{
	/// <summary>
	/// Returns fewer than size bytes only when the stream returns 0 first.
	/// </summary>
	public static int ReadFully(this Stream str, byte[] buf, int offset, int size)
	{
		int total = 0;
		while (total < size)
		{
			int nBytes = str.Read(buf, offset + total, size - total);
			if (nBytes <= 0)
				return total;
			total += nBytes;
		}
		return total;
	}

	/// <summary>
	/// Signed encoding: 7 bits per byte, lowest bits first, with 0x80 set on every byte except the
	/// last. For example, 64 gives 0xC0 0x00, because bit 6 of the first group would read as
	/// negative, and -1 gives 0x7F.
	/// </summary>
	public static void WriteVarInt(this Stream str, long value)
	{
		bool more;
		do
		{
			byte c = (byte)(value & 0x7f);
			value >>= 7;
			// Stops once the remaining value is all sign bits and bit 6 of this byte matches that
			// sign, so a reader can sign-extend from it.
			more = !(((value == 0) && ((c & 0x40) == 0)) || ((value == -1) && ((c & 0x40) != 0)));
			if (more)
				c |= 0x80;
			str.Write(new byte[] { c }, 0, 1);
		} while (more);
	}

	public static void WriteVarInt(this BinaryWriter str, long value)
	{
		// Uses the same signed encoding as the Stream overload.
		str.WriteVarInt64(value, true);
	}

	public static void WriteVarInt64(this BinaryWriter str, long value, bool bSignExt)
	{
		bool more;
		do
		{
			byte c = (byte)(value & 0x7f);
			if (bSignExt)
			{
				value >>= 7;
				more = !(((value == 0) && ((c & 0x40) == 0)) || ((value == -1) && ((c & 0x40) != 0)));
			}
			else
			{
				// In unsigned mode a logical shift lets negative values reach zero; for example,
				// 300 gives 0xAC 0x02, and any negative value takes 10 bytes.
				value = (long)(((ulong)value) >> 7);
				more = (value != 0);
			}
			if (more)
				c |= 0x80;
			str.Write(c);
		} while (more);
	}

	public static void WriteAll(this Stream str, byte[] bytes)
	{
		str.Write(bytes, 0, bytes.Length);
	}

	public static int ReceiveFully(this Socket s, byte[] buf, int offset, int size)
	{
		int total = 0;
		while (total < size)
		{
			int nBytes = s.Receive(buf, offset + total, size - total, SocketFlags.None);
			// Receive returning 0 means the peer closed the connection, so a short count is
			// returned.
			if (nBytes <= 0)
				return total;
			total += nBytes;
		}
		return total;
	}

	public static int SendFully(this Socket s, byte[] buf, int offset, int size)
	{
		int total = 0;
		while (total < size)
		{
			int nBytes = s.Send(buf, offset + total, size - total, SocketFlags.None);
			if (nBytes <= 0)
				return total;
			total += nBytes;
		}
		return total;
	}

	public static int ReceiveFully(this Socket s, byte[] buf)
	{
		return ReceiveFully(s, buf, 0, buf.Length);
	}

}

public class SocketChannel : IBufferStream, IDisposable
{
	private Socket m_socket;
	public SocketChannel(Socket sock)
	{
		m_socket = sock;
	}
	public void Dispose()
	{
		m_socket.Close();
	}
	
	public int Read(byte[] buf, int nOfs, int nCount)
	{
		return m_socket.ReceiveFully(buf, nOfs, nCount);
	}

	public int Write(byte[] data, int nOfs, int nCount)
	{
		return m_socket.SendFully(data, nOfs, nCount);
	}
}


public class ChannelStream : Stream
{
	public IBufferStream Channel;
	private readonly bool m_bCanRead, m_bCanWrite;
	private bool m_bDispose;
	public ChannelStream(IBufferStream str, bool bDispose, bool bCanRead, bool bCanWrite)
	{
		Channel = str;
		m_bCanRead = bCanRead;
		m_bCanWrite = bCanWrite;
		m_bDispose = bDispose;
	}
	public override bool CanRead
	{
		get
		{
			// CanRead and CanWrite report what the constructor was told, not anything queried from
			// the channel.
			return m_bCanRead;
		}
	}

	public override bool CanSeek
	{
		get
		{
			return false;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return m_bCanWrite;
		}
	}

	public override void Flush()
	{
	}

	public override long Length
	{
		get { throw new NotSupportedException(); }
	}

	public override long Position
	{
		get
		{
			throw new NotSupportedException();
		}
		set
		{
			throw new NotSupportedException();
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		return Channel.Read(buffer, offset, count);
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		Channel.Write(buffer, offset, count);
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// The channel is disposed only when the stream was built with bDispose.
		if (m_bDispose)
			Channel.Dispose();
	}
}
