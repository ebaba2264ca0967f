/*
 * Decodes UTF-8 that arrives in chunks, holding back a multi-byte sequence cut off at the end of
 * one chunk and putting it in front of the next chunk.
 */
using System;
using System.Text;

public class Utf8ChunkDecoder
{
	private int _pendingCount;
	private byte[] _pending = new byte[10];

	/// <summary>
	/// Counts the leading one bits to get the sequence length: 0xxxxxxx gives 1, 110xxxxx gives 2
	/// and 1110xxxx gives 3. A continuation byte, 10xxxxxx, also gives 1.
	/// </summary>
	private int GetSequenceLength(byte leadByte)
	{
		if (leadByte < 128)
			return 1;

		byte length = 1;
		byte mask = 64;
		while (length <= 6)
		{
			if ((leadByte & mask) == 0)
				return length;
			length++;
			mask >>= 1;
		}
		return 6;
	}

	private int GetIncompleteTailLength(byte[] data, int start, int end)
	{
		int position = start;
		while (position < end)
		{
			int length = GetSequenceLength(data[position]);
			if (length <= 0)
				length = 1;
			if (position + length > end)
				return end - position;
			position += length;
		}
		return 0;
	}

	public string Decode(byte[] data, int offset, int count)
	{
		if (_pendingCount != 0)
		{
			byte[] merged = new byte[_pending.Length + count];
			_pending.CopyTo(merged, 0);
			Array.Copy(data, offset, merged, _pendingCount, count);
			count += _pendingCount;
			data = merged;
			offset = 0;
			_pendingCount = 0;
		}

		int tailLength = GetIncompleteTailLength(data, offset, offset + count);
		if (tailLength != 0)
		{
			// At most 10 bytes are held back, the size of _pending.
			_pendingCount = Math.Min(tailLength, _pending.Length);
			Array.Copy(data, offset + count - _pendingCount, _pending, 0, _pendingCount);
			count -= _pendingCount;
		}

		try
		{
			return Encoding.UTF8.GetString(data, offset, count);
		}
		catch
		{
			// Falls back to ASCII if UTF-8 decoding throws.
			return Encoding.ASCII.GetString(data, offset, count);
		}
	}
}
