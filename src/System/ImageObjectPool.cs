/*
 * Builds a pool of zero-terminated UTF-8 strings, giving each distinct string a single offset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

public class StringTableBuilder
{
	private readonly Dictionary<string, int> _Offsets = new Dictionary<string, int>();
	private readonly MemoryStream _Pool = new MemoryStream();

	public StringTableBuilder()
	{
		// Offset 0 holds a lone zero byte, so null and empty strings map to 0 and read back as
		// empty.
		IoExtensions.WriteAll(_Pool, new byte[1]);
	}

	public byte[] ToArray()
	{
		return _Pool.ToArray();
	}

	public long WriteTo(Stream binaryWriter)
	{
		binaryWriter.Write(_Pool.GetBuffer(), 0, (int)_Pool.Length);
		return _Pool.Length;
	}

	public int GetOrAdd(string str)
	{
		if (string.IsNullOrEmpty(str))
			return 0;
		int ofs;
		if (_Offsets.TryGetValue(str, out ofs))
			return ofs;
		// Example: a first string "abc" gets offset 1 and grows the pool to 5 bytes, so the next
		// new string starts at 5.
		var rv = (_Offsets[str] = (int)_Pool.Length);
		IoExtensions.WriteAll(_Pool, Encoding.UTF8.GetBytes(str + "\0"));
		return rv;
	}

	public int GetOffset(string str)
	{
		int ofs;
		if (!_Offsets.TryGetValue(str, out ofs))
			ofs = -1;
		return ofs;
	}

	public string GetString(int offset)
	{
		// Passes the written length, since GetBuffer can return more bytes than were written.
		return StringTable.GetStringAt(offset, _Pool.GetBuffer(), (int)_Pool.Length);
	}
}
