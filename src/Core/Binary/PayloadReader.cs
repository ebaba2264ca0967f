using System;

/// <summary>
/// Reads the fields of a binary payload (little-endian integers, LEB128 variable-length integers, byte blocks)
/// for the value readers of <c>ReaderFactory</c>. <see cref="Is64Bit"/> selects the width of address-sized fields.
/// </summary>
public class PayloadReader
{
    readonly byte[] _Data;
    readonly int _End;
    int _Position;

    public PayloadReader(byte[] data, int offset = 0, int length = -1, bool is64Bit = false)
    {
        _Data = data ?? throw new ArgumentNullException(nameof(data));
        _Position = offset;
        _End = length < 0 ? data.Length : offset + length;
        Is64Bit = is64Bit;
    }

    public bool Is64Bit { get; }
    public int Position => _Position;
    public int Remaining => _End - _Position;

    void Require(int count)
    {
        if (count < 0 || _Position + count > _End)
            throw new System.IO.EndOfStreamException();
    }

    public byte ReadByte()
    {
        Require(1);
        return _Data[_Position++];
    }

    public byte[] ReadBytes(int count)
    {
        Require(count);
        var result = new byte[count];
        Array.Copy(_Data, _Position, result, 0, count);
        _Position += count;
        return result;
    }

    public void Skip(int count)
    {
        Require(count);
        _Position += count;
    }

    ulong ReadLittleEndian(int size)
    {
        Require(size);
        ulong value = 0;
        for (int i = 0; i < size; i++)
            value |= (ulong)_Data[_Position + i] << (8 * i);
        _Position += size;
        return value;
    }

    public ushort ReadUInt16() => (ushort)ReadLittleEndian(2);
    public short ReadInt16() => (short)ReadLittleEndian(2);
    public uint ReadUInt32() => (uint)ReadLittleEndian(4);
    public int ReadInt32() => (int)ReadLittleEndian(4);
    public ulong ReadUInt64() => ReadLittleEndian(8);
    public long ReadInt64() => (long)ReadLittleEndian(8);

    /// <summary>Reads an unsigned LEB128 value.</summary>
    public ulong ReadUnsignedVarInt()
    {
        ulong result = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte b = ReadByte();
            if (shift < 64)
                result |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                return result;
        }
    }

    /// <summary>Reads a signed LEB128 value.</summary>
    public long ReadSignedVarInt()
    {
        long result = 0;
        int shift = 0;
        byte b;
        do
        {
            b = ReadByte();
            if (shift < 64)
                result |= (long)(b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        if (shift < 64 && (b & 0x40) != 0)
            result |= -1L << shift;
        return result;
    }

    /// <summary>Reads an ID shown in hex: stored as an unsigned LEB128 value like the other IDs.</summary>
    public ulong ReadHex() => ReadUnsignedVarInt();
}

/// <summary>The value type of a payload field without a value: <c>ReaderFactory.CreateReader</c> gives no reader for it.</summary>
public struct NoArgument
{
}
