/*
 * Stream decorators. StreamWrapper forwards calls to an inner stream and can own it.
 * OnDisposeStream also hands the inner stream to a callback when it is disposed. HashingStream
 * passes every byte read or written through a HashAlgorithm. SeekableStream is an abstract base
 * that implements Seek using Position and Length.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public class StreamWrapper : Stream
{
	Stream _Stream;
	bool m_bDispose;
	public StreamWrapper(Stream str, bool bDispose)
	{
		_Stream = str;
		m_bDispose = bDispose;
	}

	public override bool CanRead
	{
		get
		{
			// Without an inner stream, CanRead and CanWrite report true, Length and Position
			// report 0, and Flush, SetLength and Write do nothing.
			return _Stream == null ? true : _Stream.CanRead;
		}
	}

	public override bool CanSeek
	{
		get
		{
			// Always reports no seeking and Seek throws, even when the inner stream can seek; the
			// Position setter still forwards.
			return false;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return _Stream == null ? true : _Stream.CanWrite;
		}
	}

	public override void Flush()
	{
		_Stream?.Flush();
	}

	public override long Length
	{
		get 
		{
			return _Stream == null ? 0 : _Stream.Length;
		}
	}

	public override long Position
	{
		get
		{
			return _Stream == null ? 0 : _Stream.Position;
		}
		set
		{
			if (_Stream != null)
				_Stream.Position = value;
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		return _Stream.Read(buffer, offset, count);
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		_Stream?.SetLength(value);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		_Stream?.Write(buffer, offset, count);
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// The inner stream is disposed only when the wrapper was built with bDispose. Dispose<T>
		// nulls the field, so a second dispose does not reach the inner stream again.
		if (m_bDispose)
			ActionDisposable.Dispose(ref _Stream);
	}
}

public class OnDisposeStream : StreamWrapper
{
	readonly Stream m_wrapped;
	readonly DisposeCallback onDispose;

	public delegate void DisposeCallback(Stream wrapper);

	public OnDisposeStream(Stream str, bool bDispose, DisposeCallback onDispose) : base(str, bDispose)
	{
		m_wrapped = str;
		this.onDispose = onDispose;
	}

	protected override void Dispose(bool disposing)
	{
		// The callback runs only on explicit disposal, and it runs before the base may dispose the
		// inner stream.
		if(disposing)
			onDispose?.Invoke(m_wrapped);
		base.Dispose(disposing);
	}
}

public class HashingStream : StreamWrapper
{
	HashAlgorithm m_hash;
	public HashingStream(HashAlgorithm hash, Stream str, bool bDispose) : base(str, bDispose)
	{
		m_hash = hash;
	}

	public byte[] Finalize()
	{
		// Finishes the hash with an empty final block and returns the digest. Call it after all
		// data has gone through the stream.
		m_hash.TransformFinalBlock(new byte[0], 0, 0);
		return m_hash.Hash;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		int nRead = base.Read(buffer, offset, count);
		// Only the nRead bytes actually read are hashed, so a 0 at end of stream adds nothing.
		m_hash.TransformBlock(buffer, offset, nRead, null, 0);
		return nRead;
	}
	public override void Write(byte[] buffer, int offset, int count)
	{
		// The bytes are hashed before they are forwarded.
		m_hash.TransformBlock(buffer, offset, count, null, 0);
		base.Write(buffer, offset, count);
	}
}

public abstract class SeekableStream : Stream
{
	public override bool CanSeek
	{
		get
		{
			return true;
		}
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		long newPosition;
		// Example: with Position 10, Seek(-4, Current) gives 6; with Length 100, Seek(-4, End)
		// gives 96. The range is checked only by the subclass's Position setter.
		switch (origin)
		{
			case SeekOrigin.Begin:
				newPosition = offset;
				break;
			case SeekOrigin.Current:
				newPosition = Position + offset;
				break;
			case SeekOrigin.End:
				newPosition = Length + offset;
				break;
			default:
				throw new ArgumentException("Invalid seek origin");
		}
		Position = newPosition;
		return newPosition;
	}
}
