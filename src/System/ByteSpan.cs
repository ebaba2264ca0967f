/*
 * Reads integers, LEB128 values and strings from a byte array at a moving position; as a struct,
 * copies share the array but not the position.
 */
using System;
using System.Text;

public struct BufferReader
{
	byte[] _Data;
	int _Start;

	public BufferReader(byte[] data, int start = 0)
	{
		// A start equal to the length is allowed and means nothing is left to read.
		if(start > data.Length)
			throw new IndexOutOfRangeException($"Index #{start} exceeds the size of the buffer ({data?.Length})");
		_Data = data;
		_Start = start;
	}

	public int Position
	{
		get => _Start;
		set
		{
			if(value < 0 || value > _Data.Length)
				throw new IndexOutOfRangeException($"Index #{value} exceeds the bounds of the buffer ({_Data.Length})");
			_Start = value;
		}
	}

	public int ReadInt32()
	{
		int rv = BitConverter.ToInt32(_Data, _Start);
		_Start += 4;
		return rv;
	}

	public uint ReadUInt32()
	{
		uint rv = BitConverter.ToUInt32(_Data, _Start);
		_Start += 4;
		return rv;
	}

	public long ReadInt64()
	{
		long rv = BitConverter.ToInt64(_Data, _Start);
		_Start += 8;
		return rv;
	}

	public ulong ReadUInt64()
	{
		ulong rv = BitConverter.ToUInt64(_Data, _Start);
		_Start += 8;
		return rv;
	}
	public byte ReadByte()
	{
		return _Data[_Start++];
	}

	public long ReadLeb128(bool sign)
	{
		long rv = 0;
		int shift = 0;
		for (; ; )
		{
			var b = ReadByte();
			rv |= (long)(b & 0x7F) << shift;
			if ((b & 0x80) == 0)
				break;
			shift += 7;
		}

		// With sign, a single byte 0x7F has bit 6 set, so the upper bits are filled and the result
		// is -1 instead of 127.
		if (sign && shift < 57 && (rv & (1L << (shift + 6))) != 0)
			rv |= ~((1L << (shift + 6)) - 1);
		return rv;
	}

	public string ReadPrefixedString(System.Text.Encoding encoding = null)
	{
		// The length is a single byte, so these strings are at most 255 bytes.
		var size = ReadByte();
		var str = (encoding ?? Encoding.UTF8).GetString(_Data, _Start, size);
		_Start += size;
		return str;
	}

	public string ReadNullTerminatedString(System.Text.Encoding encoding = null)
	{
		int start = _Start;
		int end;
		for (end = _Start; end < _Data.Length && _Data[end] != 0; end++)
			;
		if(end == _Data.Length)
			throw new Exception($"No NULL char after {start}");
		var data = new byte[end - start];
		Array.Copy(_Data, start, data, 0, data.Length);
		// Steps past the zero byte, leaving the position just after the string; ASCII is the
		// default encoding here.
		_Start = end + 1;
		return (encoding ?? Encoding.ASCII).GetString(data);
	}
}
