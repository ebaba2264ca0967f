using System;

public static class EndianConverter
{
    /// <summary>Reverses the bytes of a value stored in buffer[offset..offset+size) if swap is set (a big-endian value on a little-endian machine)</summary>
    public static void ReverseArrayIfNeeded(bool swap, byte[] buffer, int offset, int size)
    {
        if (swap)
            Array.Reverse(buffer, offset, size);
    }
}
