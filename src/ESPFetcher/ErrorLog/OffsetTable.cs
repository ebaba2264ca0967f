using System;

/// <summary>
///     A fixed-size table of 32-bit little-endian values (offsets, timestamps) that is saved and loaded as raw bytes.
/// </summary>
public class OffsetTable
{
    private readonly int[] m_Values;

    public OffsetTable(int count)
    {
        m_Values = new int[count];
    }

    public OffsetTable(byte[] data)
    {
        // Trailing bytes short of a whole value are dropped; for example, 10 bytes give 2 values.
        m_Values = new int[data.Length / 4];
        for (int i = 0; i < m_Values.Length; i++)
            m_Values[i] = BitConverter.ToInt32(data, i * 4);
    }

    public int Count => m_Values.Length;

    public int AllocatedSize => m_Values.Length * 4;

    public int this[int index]
    {
        get { return m_Values[index]; }
        set { m_Values[index] = value; }
    }

    /// <summary>The value at the index, or null if the table has no such entry.</summary>
    public int? TryGet(int index)
    {
        if (index < 0 || index >= m_Values.Length)
            return null;
        return m_Values[index];
    }

    public byte[] ToByteArray()
    {
        // This is the inverse of the byte[] constructor: value i lands at bytes 4i to 4i+3.
        var result = new byte[m_Values.Length * 4];
        for (int i = 0; i < m_Values.Length; i++)
            BitConverter.GetBytes(m_Values[i]).CopyTo(result, i * 4);
        return result;
    }
}
