/*
 * Writes the same kinds of values that BinaryStreamReader reads: raw bytes, fixed-size integers in
 * BitConverter's machine byte order, and UTF-8 strings with an Int32 or UInt16 byte-count prefix.
 * Null strings are written as empty ones.
 */
using System;
using System.Text;
using System.IO;

public class BinaryStreamWriter:IDisposable
{
	private readonly Stream _Stream;
	private readonly bool _OwnsStream;

	/// <summary>
	/// FileMode.Create replaces any existing file, and this writer owns the stream and disposes it
	/// later.
	/// </summary>
	public BinaryStreamWriter(string path) : this(new FileStream(path, FileMode.Create), true) { }

	public long Position => _Stream.Position;

	public BinaryStreamWriter(Stream s, bool ownsStream)
	{
		_Stream = s;
		_OwnsStream = ownsStream;
	}

	public void Dispose()
	{
		if(_OwnsStream)
			_Stream.Dispose();
	}

	public void WriteUtf8Raw(string s)
	{
		var data = Encoding.UTF8.GetBytes(s);
		_Stream.Write(data, 0, data.Length);
	}

	public void WriteByte(byte value)
	{
		_Stream.WriteByte(value);
	}

	public void WriteInt32(int value)
	{
		_Stream.Write(BitConverter.GetBytes(value), 0, 4);
	}

	public void WriteUInt32(uint value)
	{
		_Stream.Write(BitConverter.GetBytes(value), 0, 4);
	}

	public void WriteInt16(short value)
	{
		_Stream.Write(BitConverter.GetBytes(value), 0, 2);
	}

	public void WriteUInt16(ushort value)
	{
		_Stream.Write(BitConverter.GetBytes(value), 0, 2);
	}

	public void WriteInt64(long value)
	{
		_Stream.Write(BitConverter.GetBytes(value), 0, 8);
	}

	public void WriteUInt64(ulong value)
	{
		_Stream.Write(BitConverter.GetBytes(value), 0, 8);
	}

	public void WriteBytes(byte[] data)
	{
		_Stream.Write(data, 0, data.Length);
	}

	public void WriteInt32PrefixedString(string s)
	{
		var bytes = Encoding.UTF8.GetBytes(s ?? "");
		WriteInt32(bytes.Length);
		_Stream.Write(bytes, 0, bytes.Length);
	}

	public void WriteUInt16PrefixedString(string s)
	{
		var bytes = Encoding.UTF8.GetBytes(s ?? "");
		// Cuts the encoded bytes to 65535 so the count fits the UInt16 prefix, which keeps the
		// prefix and the written bytes in agreement.
		if (bytes.Length > 65535)
			Array.Resize(ref bytes, 65535);
		WriteUInt16((ushort)bytes.Length);
		_Stream.Write(bytes, 0, bytes.Length);
	}
}
