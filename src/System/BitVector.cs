/*
 * Fixed-length bit set packed into 64-bit words, with range-checked get and set by bit index.
 */
using System;

public class BitSet2
{
	private const int BitsPerChunk = 8*sizeof(ulong);

	private readonly ulong[] _chunks;
	public readonly int Length;
	public BitSet2(int size, bool fillWithOnes)
	{
		Length = size;
		// Rounds up to whole words, e.g. 65 bits give (65+63)/64 = 2 words.
		int chunkCount = (size + BitsPerChunk - 1)/BitsPerChunk;

		_chunks = new ulong[chunkCount];
		// With fillWithOnes the padding bits past Length in the last word are set too, but the
		// indexer never reaches them.
		if (fillWithOnes)
		{
			for (int i = 0; i < chunkCount; i++)
				_chunks[i] = ulong.MaxValue;
		}
	}

	public bool this[int index]
	{
		get
		{
			if (index < 0 || index >= Length)
				throw new IndexOutOfRangeException($"Index {index} is out of range. Bit index must be between 0 and {Length - 1}.");
			// Example: index 70 maps to word 1, bit 6.
			var chunkIndex = index / BitsPerChunk;
			var itemIndex = index % BitsPerChunk;
			return (_chunks[chunkIndex] & (1UL << itemIndex)) != 0;
		}
		set
		{
			if (index < 0 || index >= Length)
				throw new IndexOutOfRangeException($"Index {index} is out of range. Bit index must be between 0 and {Length - 1}.");
			var chunkIndex = index / BitsPerChunk;
			var itemIndex = index % BitsPerChunk;
			if (value)
				_chunks[chunkIndex] |= (1UL << itemIndex);
			else
				_chunks[chunkIndex] &= ~(1UL << itemIndex);
		}
	}

	public override string ToString()
	{
		return string.Format("({0} bits)", Length);
	}
}
