/*
 * Appends or reads 32-bit integers in a byte compact array in explicit little-endian order,
 * whatever the machine's byte order.
 */
using MeldeTia.Collections;

public static class CompactArrayExtensions
{
	public static void WriteUInt32(this CompactArray<byte> array, uint value)
	{
		// Example: 0x11223344 is added as the bytes 44 33 22 11.
		array.Add((byte)(value & 0xFF));
		array.Add((byte)((value >> 8) & 0xFF));
		array.Add((byte)((value >> 16) & 0xFF));
		array.Add((byte)((value >> 24) & 0xFF));
	}
	public static void WriteInt32(this CompactArray<byte> array, int value)
	{
		array.Add((byte)(value & 0xFF));
		array.Add((byte)((value >> 8) & 0xFF));
		array.Add((byte)((value >> 16) & 0xFF));
		array.Add((byte)((value >> 24) & 0xFF));
	}
	/// <summary>
	/// Overwrites four positions starting at baseIndex instead of appending; ReadInt32At reverses
	/// it.
	/// </summary>
	public static void SetInt32At(this CompactArray<byte> array, int baseIndex, int value)
	{
		array[baseIndex + 0] = (byte)(value & 0xFF);
		array[baseIndex + 1] = (byte)((value >> 8) & 0xFF);
		array[baseIndex + 2] = (byte)((value >> 16) & 0xFF);
		array[baseIndex + 3] = (byte)((value >> 24) & 0xFF);
	}
	public static int ReadInt32At(this CompactArray<byte> array, int baseIndex)
	{
		return array[baseIndex] | (array[baseIndex + 1] << 8) | (array[baseIndex + 2] << 16) | (array[baseIndex + 3] << 24);
	}
}
