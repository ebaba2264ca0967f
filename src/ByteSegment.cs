/*
 * Value type that describes a slice of a byte array by offset and count. Concat first sums the
 * counts and then copies each slice in order into one new array, and FromArray wraps a whole array
 * as a single slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public struct ByteSegment
{
    public readonly byte[] Buffer;
    public int Offset;
    public int Count;

    public bool HasData
    {
        get { return Buffer != null && Count > 0; }
    }

    public ByteSegment(byte[] buffer, int offset, int count)
    {
        Buffer = buffer;
        Offset = offset;
        Count = count;
    }

    public static byte[] Concat(IEnumerable<ByteSegment> segments)
    {
        // Materializing the sequence means it is enumerated only once, so both passes see the same
        // parts.
        ByteSegment[] parts = segments.ToArray();

        int total = 0;
        foreach (ByteSegment part in parts)
        {
            total += part.Count;
        }

        int position = 0;
        byte[] result = new byte[total];
        foreach (ByteSegment part in parts)
        {
            // For example, a:[0..+3] then b:[2..+2] gives a total of 5, and b's bytes land at
            // position 3. A null buffer throws even with a count of 0.
            Array.Copy(part.Buffer, part.Offset, result, position, part.Count);
            position += part.Count;
        }

        return result;
    }

    public static ByteSegment[] FromArray(byte[] data)
    {
        // A null array throws when its Length is read.
        return new ByteSegment[] { new ByteSegment(data, 0, data.Length) };
    }

    public override string ToString()
    {
        return string.Format("[{0}..+{1}]", Offset, Count);
    }
}
