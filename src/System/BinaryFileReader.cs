/*
 * Reads fixed-size integers, raw bytes and length-prefixed UTF-8 strings from a stream, and
 * decodes LEB128 integers from a stream or a byte array through static helpers. Integer reads
 * share one scratch buffer that grows to the largest size asked for, while raw byte reads get a
 * fresh array each time. Multi-byte values go through BitConverter, so their byte order is that of
 * the running machine.
 */
using System;
using System.IO;
using System.Text;

public class BinaryStreamReader:IDisposable
{
	private Stream _Stream;
	/// <summary>
	/// When true, Dispose also disposes the stream; the path constructor always sets it.
	/// </summary>
	private readonly bool _OwnsStream;
	private byte[] _TempBuffer;

	public BinaryStreamReader(string path) : this(new FileStream(path, FileMode.Open, FileAccess.Read), true) { }

	public BinaryStreamReader(Stream s, bool ownsStream)
	{
		_Stream = s;
		_OwnsStream = ownsStream;
	}

	public byte[] ReadBytes(int size)
	{
		var data = new byte[size];
		if (_Stream.Read(data, 0, size) != size)
			throw new Exception("Incomplete data in binary file");
		return data;
	}

	/// <summary>
	/// Returns the shared buffer, so its contents are valid only until the next integer read, and
	/// only the first size bytes hold new data.
	/// </summary>
	private byte[] TempBuffer(int size)
	{
		if (_TempBuffer == null || _TempBuffer.Length < size)
			Array.Resize(ref _TempBuffer, size);
		if (_Stream.Read(_TempBuffer, 0, size) != size)
			throw new Exception("Incomplete data in binary file");
		return _TempBuffer;
	}

	public string ReadUtf8String(int size)
	{
		return Encoding.UTF8.GetString(ReadBytes(size));
	}

	public string ReadInt32PrefixedString()
	{
		int size = ReadInt32();
		return ReadUtf8String(size);
	}

	public string ReadUInt16PrefixedString()
	{
		int size = ReadUInt16();
		return ReadUtf8String(size);
	}

	public short ReadInt16()
	{
		return BitConverter.ToInt16(TempBuffer(2), 0);
	}

	public ushort ReadUInt16()
	{
		return BitConverter.ToUInt16(TempBuffer(2), 0);
	}

	public int ReadInt32()
	{
		return BitConverter.ToInt32(TempBuffer(4), 0);
	}

	public uint ReadUInt32()
	{
		return BitConverter.ToUInt32(TempBuffer(4), 0);
	}

	public long ReadInt64()
	{
		return BitConverter.ToInt64(TempBuffer(8), 0);
	}

	public ulong ReadUInt64()
	{
		return BitConverter.ToUInt64(TempBuffer(8), 0);
	}

	public void Dispose()
	{
		if (_OwnsStream)
			_Stream.Dispose();
	}

	/// <summary>
	/// Uses Position and Length, so the stream must support seeking. Example: bytes 0x80 0x7F give
	/// 0x3F80 with shift 7; bit 13 is set, so the high bits are filled and the result is -128.
	/// </summary>
	public static long ReadSignedLeb128(Stream s)
	{
		long rv = 0;
		int shift = 0;
		for (;;)
		{
			if (s.Position >= s.Length)
				throw new IOException("Reached the end of stream");
			var b = (byte)s.ReadByte();
			rv |= (long)(b & 0x7F) << shift;
			if ((b & 0x80) == 0)
				break;
			shift += 7;
		}

		if (shift < 57 && (rv & (1L << (shift + 6))) != 0)
			rv |= ~((1L << (shift + 6)) - 1);
		return rv;
	}

	public static ulong ReadUnsignedLeb128(Stream s)
	{
		ulong rv = 0;
		int shift = 0;
		int index = 0;
		for (;;)
		{
			var b = (byte)s.ReadByte();
			rv |= ((ulong)b & 0x7F) << shift;
			if ((b & 0x80) == 0)
				break;
			shift += 7;
			if(index > 16)
				throw new Leb128TooLongException();
			index++;
		}

		return rv;
	}

	public static long ReadSignedLeb128(byte[] data, ref int index)
	{
		long rv = 0;
		int shift = 0;
		for (;;)
		{
			if(index >= data.Length)
				throw new Leb128TooLongException();
			var b = data[index++];
			rv |= (long)(b & 0x7F) << shift;
			if ((b & 0x80) == 0)
				break;
			shift += 7;
		}

		if (shift < 57 && (rv & (1L << (shift + 6))) != 0)
			rv |= ~((1L << (shift + 6)) - 1);
		return rv;
	}
}
