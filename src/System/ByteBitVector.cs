/*
 * Fixed-length bit set stored as 8 bits per byte, least significant bit first, whose raw bytes the
 * caller can read out or supply.
 */
using System;

public class ByteBitMask
{
	private const int BitsPerChunk = 8 * sizeof(byte);

	private readonly byte[] _chunks;
	public readonly int Length;

	public byte[] GetBytes()
	{
		// Returns the live storage array, so changes made through it show in the mask and the
		// reverse.
		return _chunks;
	}

	public ByteBitMask(int size, bool fillWithOnes)
	{
		Length = size;
		int chunkCount = (size + BitsPerChunk - 1) / BitsPerChunk;

		_chunks = new byte[chunkCount];
		if (fillWithOnes)
		{
			for (int i = 0; i < chunkCount; i++)
				_chunks[i] = byte.MaxValue;
		}
	}

	/// <summary>
	/// Wraps the given array without copying it, so the mask and the caller share it.
	/// </summary>
	public ByteBitMask(int size, byte[] storage)
	{
		_chunks = storage;
		Length = size;
		if (_chunks.Length < Length/8)
			throw new Exception("Inconsistent bitmask size");
	}

	public bool this[int index]
	{
		get
		{
			if (index < 0 || index >= Length)
				throw new IndexOutOfRangeException($"Index {index} is out of range. Bit index must be between 0 and {Length - 1}.");
			// Example: index 9 reads byte 1, bit 1 (mask 0x02).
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
				_chunks[chunkIndex] |= (byte)(1 << itemIndex);
			else
				_chunks[chunkIndex] &= (byte)~(1 << itemIndex);
		}
	}

	public override string ToString()
	{
		return string.Format("({0} bits)", Length);
	}
}
