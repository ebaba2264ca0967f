/*
 * Writes integers and bytes into a fixed byte array at a moving position, using BitConverter's
 * machine byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// As a struct, a copy keeps its own position while sharing the same array, so pass it by ref when
/// a callee's writes must advance the caller.
/// </summary>
public struct BufferWriter
{
	byte[] _Data;
	int _Pos;

	public int Position => _Pos;
	public BufferWriter(byte[] data, int pos)
	{
		_Data = data;
		_Pos = pos;
	}

	public BufferWriter(int minSize) : this(new byte[minSize], 0)
	{
	}

	public byte[] GetBufferChecked()
	{
		if (_Pos != _Data.Length)
			throw new InvalidOperationException($"Unexpected buffer position: {_Pos}, expected {_Data.Length}");
		return _Data;
	}

	public void WriteInt32(int value)
	{
		BitConverter.GetBytes(value).CopyTo(_Data, _Pos);
		_Pos += 4;
	}
	public void WriteUInt32(uint value)
	{
		BitConverter.GetBytes(value).CopyTo(_Data, _Pos);
		_Pos += 4;
	}
	public void WriteInt64(long value)
	{
		BitConverter.GetBytes(value).CopyTo(_Data, _Pos);
		_Pos += 8;
	}
	public void WriteUInt64(ulong value)
	{
		BitConverter.GetBytes(value).CopyTo(_Data, _Pos);
		_Pos += 8;
	}
	public void WriteByte(byte value)
	{
		_Data[_Pos++] = value;
	}
}
