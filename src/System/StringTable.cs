/*
 * Holds a block of zero-terminated UTF-8 strings, read from a stream or given as an array, and
 * returns the string found at a byte offset.
 */
using System;
using System.IO;
using System.Text;

public class StringTable
{
	byte[] _StringTable;
	public StringTable(Stream elfFile, int offset, int length)
	{
		elfFile.Position = offset;

		_StringTable = new byte[length];
		if (elfFile.Read(_StringTable, 0, length) != length)
			throw new Exception("Failed to read the string table");
	}
	public byte[] GetBytes() => _StringTable;

	public StringTable(byte[] data)
	{
		_StringTable = data;
	}

	public string GetString(int offset)
	{
		return GetStringAt(offset, _StringTable, _StringTable.Length);
	}

	public static string GetStringAt(int offset, byte[] table, int totalLength)
	{
		// Example: for the bytes 0 'a' 'b' 'c' 0 'd' 'e', offset 1 gives "abc", offset 5 gives
		// "de" with no terminator, and offset 7 gives null.
		if (offset < 0 || offset >= totalLength)
			return null;
		for (int i = offset; i < totalLength; i++)
			if (table[i] == 0)
				return Encoding.UTF8.GetString(table, offset, i - offset);
		return Encoding.UTF8.GetString(table, offset, totalLength - offset);
	}
}
