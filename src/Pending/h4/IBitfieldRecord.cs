// Pending (H3, contract file src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs): the ELF section header interface, as declared there.
[DualType(typeof(SectionHeader32), typeof(SectionHeader64))]
public interface IBitfieldRecord
{
    uint OffsetA { get; set; }
    uint OffsetB { get; set; }
    ulong MaskA { get; set; }
    ulong MaskB { get; set; }
    ulong MaskC { get; set; }
    ulong MaskD { get; set; }
    uint SizeA { get; set; }
    uint SizeB { get; set; }
    ulong Token { get; set; }
    ulong Handle { get; set; }
    bool IsEmpty { get; }
    bool IsValid { get; }
    IBitfieldRecord Clone();
}
