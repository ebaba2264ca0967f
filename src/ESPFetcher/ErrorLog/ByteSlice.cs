/*
 * A view of a byte range, held as an array reference, a start offset and a length, so stores can
 * hand out parts of a shared buffer; a null array or zero length means empty.
 */
using System;
using MeldeTia.Collections;

public struct ByteSlice
{
    public readonly byte[] data;
    public readonly int offset;
    public readonly int length;

    public bool IsEmpty => data == null || length == 0;

    public BinaryBlockReader CreateReader() => new BinaryBlockReader(data, offset, offset + length);

    public int EndOffset => offset + length;

    public static ByteSlice FromBytes(byte[] data) => new ByteSlice(data);

    public ByteSlice(byte[] array)
    {
        data = array;
        offset = 0;
        length = array.Length;
    }

    public ByteSlice(byte[] array, int offset, int count) : this(array)
    {
        this.offset = offset;
        length = count;
    }

    public ByteSlice(CompactArray<byte> buffer) : this(buffer.GetUnderlyingBuffer(), 0, buffer.Length)
    {
    }

    public static ByteSlice FromInt32(int val)
    {
        // The byte order follows the machine's endianness, as BitConverter does.
        return new ByteSlice(BitConverter.GetBytes(val));
    }
}
