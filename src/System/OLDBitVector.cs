/*
 * Immutable bit set built from a sequence of bools, keeping the first 64 bits in an inline word
 * and any later bits in an array that is allocated only when more than 64 bits arrive.
 */
using System.Collections.Generic;
using MeldeTia.Tools;

public struct BitSetStruct
{
	public readonly int Length;
	private readonly ulong _firstChunk;
	private readonly ulong[] _chunks;

	public int BitCapacity => 64 + (_chunks?.Length ?? 0) * 64;

	public BitSetStruct(IEnumerable<bool> bits)
	{
		_firstChunk = 0;
		List<ulong> adHocData = null;
		ulong currentChunk = 0;
		int index = 0;
		foreach(var bit in bits)
		{
			if(index < 64)
				_firstChunk |= ((ulong)(bit ? 1 : 0)) << index;
			else
			{
				if (adHocData == null)
					adHocData = new List<ulong>();
				// Example: with 70 bits, indexes 64 to 69 land in bits 0 to 5 of the current word;
				// a word is flushed at indexes 127, 191 and so on, and the partial last word is
				// added after the loop.
				currentChunk |= ((ulong)(bit ? 1 : 0)) << ((index-64) % 64);
				if ((index % 64) == 63)
				{
					adHocData.Add(currentChunk);
					currentChunk = 0;
				}
			}
			index++;
		}

		Length = index;
		adHocData?.Add(currentChunk);
		_chunks = adHocData?.ToArray();
	}

	public IEnumerable<bool> EnumerateBits()
	{
		for (int i = 0; i < 64 && i < Length; i++)
			yield return (_firstChunk & (1UL << (i))) != 0;
		if(_chunks != null)
			for (int i = 0; i < _chunks.Length; i++)
			{
				for (int j = 0; j < 64; j++)
				{
					var index = (i + 1) * 64 + j;
					if(index >= Length)
						yield break;
					yield return (_chunks[i] & (1UL << j)) != 0;
				}
			}
	}

	
	/// <summary>
	/// Checks against the stored words, not Length, so an index between Length and BitCapacity
	/// returns false rather than null.
	/// </summary>
	public bool? TryGetBit(int index)
	{
		if (index < 0)
			throw null;
		else if (index < 64)
			return (_firstChunk & (1UL << (index))) != 0;
		else
		{
			index -= 64;
			var chunkIndex = index / 64;
			var itemIndex = index % 64;
			if (_chunks != null && chunkIndex < _chunks.Length)
				return (_chunks[chunkIndex] & (1UL << (itemIndex))) != 0;
			else
				return null;
		}
	}

	public bool this[int index]
	{
		get
		{
			var v = TryGetBit(index);
			if (v == null)
				throw new System.Exception("Invalid bit index:" + index);
			else
				return v.Value;
		}
	}

	public override string ToString()
	{
		return string.Join("", EnumerateBits().ArraySelect(b => b ? "1" : "0"));
	}
}
