using System;

/// <summary>An ELF program header: Flags0 = p_type, Flags1 = p_flags, Mask0 = p_offset, Mask1 = p_vaddr, Offset = p_paddr,
/// Length = p_filesz, Extra0 = p_memsz, Extra1 = p_align</summary>
[DualType(typeof(ProgramHeader32), typeof(ProgramHeader64))]
public interface IBitFields
{
    UInt32 Flags0 { get; set; }
    UInt32 Flags1 { get; set; }
    UInt64 Mask0 { get; set; }
    UInt64 Mask1 { get; set; }
    UInt64 Offset { get; set; }
    UInt64 Length { get; set; }
    UInt64 Extra0 { get; set; }
    UInt64 Extra1 { get; set; }
    IBitFields Clone();
}
