/*
 * Converts between UTF-8 byte offsets and UTF-16 character offsets within a buffer, and finds the
 * byte offset at which each line starts. Each converter walks the buffer once from the start,
 * skipping a leading BOM, and keeps a running difference between byte position and character
 * position, so its offsets must be sorted ascending. SortElementsByKey and SortElementsByOffsets
 * gather every offset held by an array of elements through ISortTarget, sort them, convert them as
 * one batch and write each result back to the element and slot it came from.
 */
using System.Collections.Generic;
using System.Linq;

public class Utf8Utilities
{
	public const int Utf8BomLength = 3;

	/// <summary>
	/// Reads the length from the lead byte's high bits. Below 0x80 the length is 1; otherwise it is
	/// the count of leading 1 bits, so 0xE2 (1110xxxx) gives 3. A continuation byte (10xxxxxx)
	/// gives 1, and six or more leading ones give 6.
	/// </summary>
	public static int GetUtf8SequenceLength(byte firstByte)
	{
		if (firstByte < 0x80)
			return 1;
		int iMask = 1 << 6;
		for (int i = 1; i <= 6; i++, iMask >>= 1)
		{
			if ((firstByte & iMask) == 0)
				return i;
		}
		return 6;
	}

	public static int GetBomLength(byte[] bytes)
	{
		if (bytes.Length < 3)
			return 0;
		if ((bytes[0] == 0xef) && (bytes[1] == 0xbb) && (bytes[2] == 0xbf))
			return 3;
		return 0;
	}

	/// <summary>
	/// Rewrites sorted byte offsets in place as character offsets. iCurrentChar counts how many
	/// bytes exceed characters so far: the BOM adds 3 and a sequence of length L adds L-1, except a
	/// 4-byte sequence, which adds only 2 because it becomes a surrogate pair. Example: for BOM,
	/// "é" (2 bytes), "a", offset 5 of "a" becomes 5-4=1. Offsets equal to buf.Length are
	/// converted; larger ones are left unchanged.
	/// </summary>
	public static void ShiftOffsetsDown(byte[] buf, int[] charPositions)
	{
		if (buf == null || charPositions == null)
			return;
		int iCurrentByte, iCurrentChar;
		iCurrentChar = iCurrentByte = GetBomLength(buf);
		int iNextChar = 0;
		for (; iCurrentByte <= buf.Length; iCurrentByte++)
		{
			while (iNextChar < charPositions.Length && charPositions[iNextChar] <= iCurrentByte)
			{
				charPositions[iNextChar++] -= iCurrentChar;
			}
			if (iNextChar >= charPositions.Length || iCurrentByte == buf.Length)
				break;
			int iLength = GetUtf8SequenceLength(buf[iCurrentByte]);
			if (iLength < 1)
				iLength = 1;
			iCurrentChar += iLength == 4 ? 2 : iLength - 1;
			iCurrentByte += (iLength - 1);
		}
	}

	/// <summary>
	/// Same walk as the int[] overload, applied to each entry's Key.
	/// </summary>
	private static void ShiftOffsetsDown(byte[] buf, SortEntry[] charPositions)
	{
		if (buf == null || charPositions == null)
			return;
		int iCurrentByte, iCurrentChar;
		iCurrentChar = iCurrentByte = GetBomLength(buf);
		int iNextChar = 0;
		for (; iCurrentByte <= buf.Length; iCurrentByte++)
		{
			while (iNextChar < charPositions.Length && charPositions[iNextChar].Key <= iCurrentByte)
			{
				charPositions[iNextChar++].Key -= iCurrentChar;
			}
			if (iNextChar >= charPositions.Length || iCurrentByte == buf.Length)
				break;
			int iLength = GetUtf8SequenceLength(buf[iCurrentByte]);
			if (iLength < 1)
				iLength = 1;
			iCurrentChar += iLength == 4 ? 2 : iLength - 1;
			iCurrentByte += (iLength - 1);
		}
	}

	/// <summary>
	/// Does not reorder values. It collects Count keys per element, sorts them as the walk
	/// requires, converts byte offsets to character offsets and writes each one back through
	/// SetKey. GetKey and SetKey take ref so that struct elements are updated inside the array.
	/// </summary>
	public static void SortElementsByKey<T>(byte[] buf, T[] values, ISortTarget<T> accessor)
	{
		List<SortEntry> cpis = new List<SortEntry>();

		cpis.Capacity = values.Length * 2;
		int itemsCount = accessor.Count;

		for (int i = 0; i < values.Length; i++)
			for (int j = 0; j < itemsCount; j++)
				cpis.Add(new SortEntry { Key = accessor.GetKey(ref values[i], j), ElementIndex = i, InnerIndex = j });

		cpis.Sort((a, b) => a.Key.CompareTo(b.Key));
		var cpisArray = cpis.ToArray();
		ShiftOffsetsDown(buf, cpisArray);
		foreach (var c in cpisArray)
			accessor.SetKey(ref values[c.ElementIndex], c.InnerIndex, c.Key);
	}

	public static void SortElementsByOffsets<T>(byte[] buf, T[] values, ISortTarget<T> accessor)
	{
		List<SortEntry> cpis = new List<SortEntry>();

		cpis.Capacity = values.Length * 2;
		int itemsCount = accessor.Count;

		for (int i = 0; i < values.Length; i++)
			for (int j = 0; j < itemsCount; j++)
				cpis.Add(new SortEntry { Key = accessor.GetKey(ref values[i], j), ElementIndex = i, InnerIndex = j });

		cpis.Sort((a, b) => a.Key.CompareTo(b.Key));
		var cpisArray = cpis.ToArray();
		// ints[i] must stay paired with cpisArray[i] for the write-back below.
		var ints = SequenceHelpers.ToArray(SequenceHelpers.Select(cpis, c => c.Key));
		ShiftOffsetsUp(buf, ints);

		for (int i = 0; i < ints.Length; i++)
			accessor.SetKey(ref values[cpisArray[i].ElementIndex], cpisArray[i].InnerIndex, ints[i]);
	}

	/// <summary>
	/// Inverse of ShiftOffsetsDown, turning character offsets into byte offsets. iCurrentByte -
	/// iCurrentChar is the character index of the current byte, so for BOM, "é", "a" the character
	/// offset 1 is reached at byte 5 and becomes 1+4=5.
	/// </summary>
	public static void ShiftOffsetsUp(byte[] buf, int[] charPositions)
	{
		if (buf == null || charPositions == null)
			return;
		int iCurrentByte, iCurrentChar;
		iCurrentChar = iCurrentByte = 0;
		int iNextChar = 0;

		if (buf.Length >= 3 && buf[0] == 0xef && buf[1] == 0xbb && buf[2] == 0xbf)
		{
			iCurrentByte = 3;
			iCurrentChar = 3;
		}

		for (; iCurrentByte <= buf.Length; iCurrentByte++)
		{
			while (iNextChar < charPositions.Length && charPositions[iNextChar] <= iCurrentByte - iCurrentChar)
			{
				charPositions[iNextChar++] += iCurrentChar;
			}
			if (iNextChar >= charPositions.Length || iCurrentByte == buf.Length)
				break;
			int iLength = GetUtf8SequenceLength(buf[iCurrentByte]);
			if (iLength < 1)
				iLength = 1;
			iCurrentChar += iLength == 4 ? 2 : iLength - 1;
			iCurrentByte += (iLength - 1);
		}
	}

	/// <summary>
	/// Returns the byte offset at which each line starts. The first is 0, or 3 after a BOM, and
	/// each '\n' adds the offset just after it, so "a\nb" gives 0 and 2. A buffer ending in '\n'
	/// gives a last offset equal to its length, and an empty buffer gives just 0.
	/// </summary>
	public static int[] GetLineStartOffsets(byte[] buffer)
	{
		if (buffer == null)
			return new int[0];
		int iStart = 0;
		if (buffer.Length >= 3 && buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
		{
			iStart = 3;
		}
		List<int> ret = new List<int>();
		ret.Add(iStart);
		for (int i = iStart; i < buffer.Length; i++)
		{
			if (buffer[i] == '\n')
			{
				ret.Add(i + 1);
			}
			int iLength = GetUtf8SequenceLength(buffer[i]);
			if (iLength < 1)
				iLength = 1;
			i += (iLength - 1);
		}
		return ret.ToArray();
	}

	/// <summary>
	/// Count is the number of offsets each element holds; GetKey and SetKey read and write the one
	/// at iIndex.
	/// </summary>
	public interface ISortTarget<T>
	{
		int Count { get; }
		int GetKey(ref T value, int iIndex);
		void SetKey(ref T value, int iIndex, int position);
	}

	/// <summary>
	/// One offset together with the element and slot it came from, so it can be written back after
	/// sorting.
	/// </summary>
	private struct SortEntry
	{
		public int Key;
		public int ElementIndex;
		public int InnerIndex;
	}
}
