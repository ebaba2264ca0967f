/// <summary>
/// Holds one procedure's name, index, address range, kind, binding and section. It serializes these
/// to a buffer with the name stored as a string-table index. WriteTo and ReadFrom use the same
/// field order and widths, so they must change together.
/// </summary>
public struct ProcedureInfo
{
    public string Name;
    public int Index;
    public ulong Address;
    public ulong Length;
    public ElementKind Kind;
    public ErrorCode Binding;

    public int SectionIndex;

    public const int Limit = 30;

    internal void WriteTo(ref BufferWriter writer, StringTableBuilder strings)
    {
        writer.WriteInt32(strings.GetOrAdd(Name));
        writer.WriteInt32(Index);
        writer.WriteUInt64(Address);
        writer.WriteUInt64(Length);
        writer.WriteByte((byte)Kind);
        writer.WriteByte((byte)Binding);
        writer.WriteInt32(SectionIndex);
    }
    internal void ReadFrom(ref BufferReader reader, StringTable strings)
    {
        Name = strings.GetString(reader.ReadInt32());
        Index = reader.ReadInt32();
        Address = reader.ReadUInt64();
        Length = reader.ReadUInt64();
        Kind = (ElementKind)reader.ReadByte();
        Binding = (ErrorCode)reader.ReadByte();
        SectionIndex = reader.ReadInt32();
    }

    public override string ToString() => $"{Name} : 0x{Address:x}";

    /// <summary>
    /// Half-open range. Example: Address 0x1000 and Length 0x20 contain 0x1000 through 0x101F.
    /// </summary>
    public bool Contains(ulong address) => address >= Address && address < Address + Length;
}
