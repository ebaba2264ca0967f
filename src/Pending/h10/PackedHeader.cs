// Pending (src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs): the copy the DWARF files need. Drop this file when src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs is in the build.
public struct PackedHeader
{
    public ulong Timestamp;
    public ushort Version;
    public uint Length;
    public byte Flags;
    public byte Reserved;
    public byte Kind;
    public sbyte Delta;
    public byte Mode;
    public byte Priority;
    public bool IsValid;
    public byte Level;
    public byte Count;
}
