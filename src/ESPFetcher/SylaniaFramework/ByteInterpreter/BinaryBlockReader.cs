/*
 * Reads primitive values, varints and strings one after another from a byte array, moving a shared
 * cursor (position) through a window that ends at limit. The fixed-width reads check the window
 * first and throw with BlockName and the cursor offset. ReadVarint and ReadVarint32 are built on
 * ReadByte, so they get that check one byte at a time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;

public class BinaryBlockReader
{
	public readonly byte[] data;
	public string BlockName = "Raw block";
	/// <summary>
	/// An absolute index into data, not a length counted from the start position.
	/// </summary>
	public readonly int limit;//effective end
	public int position;

	public bool AtEnd => position >= limit;

	/// <summary>
	/// Example: with a 100-byte array, iStart 10 and iLimit 20, bytes 10..19 can be read and
	/// Remaining starts at 10. A negative iLimit uses the whole array.
	/// </summary>
	public BinaryBlockReader(byte[] data, int iStart = 0, int iLimit = -1)
	{
		this.data = data;
		position = iStart;
		if (iLimit < 0)
			limit = data.Length;
		else 
			limit = iLimit;
	}
	public int Remaining => limit - position;

    public int ReadInt32()
	{
		if (position + 4 > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		// BitConverter reads the bytes in the platform's byte order.
		int iRet = BitConverter.ToInt32(data, position);
		position += 4;
		return iRet;
	}

	public short ReadInt16()
	{
		if (position + 2 > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		short iRet = BitConverter.ToInt16(data, position);
		position += 2;
		return iRet;
	}

	public uint ReadUInt32()
	{
		if (position + 4 > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		uint uRet = BitConverter.ToUInt32(data, position);
		position += 4;
		return uRet;
	}

	public byte ReadByte()
	{
		if (position + 1 > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		byte uRet = data[position];
		position++;
		return uRet;
	}

	/// <summary>
	/// Each byte adds its low 7 bits, least significant group first, and a set high bit means
	/// another byte follows. Example: bytes 0xAC 0x02 give 0x2C | (0x02 &lt;&lt; 7) = 44 + 256 =
	/// 300.
	/// </summary>
	public Int64 ReadVarint(bool bSigned)
	{
		long uRet = 0;
		int shift = 0;
		while (true)
		{
			byte by = ReadByte();
            byte low7 = (byte)(by & 0x7F);
            uRet |= (long)low7 << shift;
            if ((by & 0x80) == 0)
				break;
			shift += 7;
        }
        // For signed reads, if the top bit of the last group (bit shift+6) is set, every higher
        // bit is filled with ones. A single byte 0x7F gives -1 and 0x40 gives -64. This step is
        // skipped once shift reaches 57, where that bit would be 63 or above.
        if (bSigned && shift < 57 && ((uRet& (1L << (shift + 6)))!=0))
            uRet |= ~((1L << (shift + 6)) - 1);
        return uRet;
    }

    public int ReadVarint32()
    {
        // Decodes as signed, then the cast keeps only the low 32 bits.
        Int64 iRet = ReadVarint(true);
        return (int)iRet;
    }

    public byte[] ReadBytes(int iLen)
	{
		if (position + iLen > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		byte[] bytes = new byte[iLen];
		Array.Copy(data, position, bytes, 0, iLen);
		position += iLen;
		return bytes;
	}

	public Int64 ReadInt64()
	{
		if (position + 8 > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		Int64 iRet = BitConverter.ToInt64(data, position);
		position += 8;
		return iRet;
	}

	public UInt64 ReadUInt64()
	{
		if (position + 8 > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		UInt64 uRet = BitConverter.ToUInt64(data, position);
		position += 8;
		return uRet;
	}

	public string ReadPrefixedString()
	{
		if (position + 4 > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		// A 4-byte length in platform byte order, followed by that many UTF-8 bytes. If the second
		// check fails, the offset it reports is already past the length field.
		int iLen = BitConverter.ToInt32(data, position);
		position += 4;
		if (position+ iLen > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		string sRet = Encoding.UTF8.GetString(data, position, iLen);
		position+=iLen;
		return sRet;
	}

    public string ReadVarString()
    {
        // The length is an unsigned varint, and that many bytes from the current position are
        // decoded as UTF-8.
        int iLen = (int)ReadVarint(false);
        string sRet = Encoding.UTF8.GetString(data, position, iLen);
        position += iLen;
        return sRet;
    }

    public void Skip(int iLen)
	{
		if (position + iLen > limit) throw new Exception(BlockName + " corrupt at offset " + position);
		position+=iLen;
	}

	/// <summary>
	/// Scans without moving position. It returns the distance from position to the first zero byte,
	/// looking at no more than iMax bytes and never past limit, or -1 if none is found.
	/// </summary>
	public int IndexOfNull(int iMax = int.MaxValue)
	{
		for (int i = 0; (i< iMax) && (position+i)< limit; i++)
		{
			if (data[position+i]==0x00)
				return i;
		}
		return -1;
	}
}
