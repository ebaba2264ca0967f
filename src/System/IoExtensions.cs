using System.IO;

// Stream helpers used by StringTableBuilder and the DWARF/symbol index writers.
// WriteVarInt writes signed LEB128, as read back by BinaryBlockReader.ReadVarint32/ReadVarint.
public static class IoExtensions
{
	public static void WriteAll(Stream stream, byte[] data)
	{
		stream.Write(data, 0, data.Length);
	}

	public static void WriteVarInt(Stream stream, long value)
	{
		WriteVarInt64(stream, value, true);
	}

	public static void WriteVarInt64(Stream stream, long value, bool signed)
	{
		for (; ; )
		{
			byte b = (byte)(value & 0x7F);
			bool done;
			if (signed)
			{
				value >>= 7;
				done = (value == 0 && (b & 0x40) == 0) || (value == -1 && (b & 0x40) != 0);
			}
			else
			{
				value = (long)((ulong)value >> 7);
				done = value == 0;
			}
			if (!done)
				b |= 0x80;
			stream.WriteByte(b);
			if (done)
				break;
		}
	}
}
