using System;

/// <summary>An ELF program header (p_type, p_flags, p_offset, p_vaddr, p_paddr, p_filesz, p_memsz, p_align)</summary>
[DualType(typeof(ProgramHeader32), typeof(ProgramHeader64))]
public interface IBitFields
{
    /// <summary>
    /// Members are sized for ELF64; the narrower ELF32 fields fit into them.
    /// </summary>
    UInt32 Type { get; set; }
    UInt32 Flags { get; set; }
    UInt64 Offset { get; set; }
    UInt64 VirtualAddress { get; set; }
    UInt64 PhysicalAddress { get; set; }
    UInt64 FileSize { get; set; }
    UInt64 MemorySize { get; set; }
    UInt64 Alignment { get; set; }
    IBitFields Clone();
}
