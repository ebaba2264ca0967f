using System;

/// <summary>An ELF symbol table entry (st_name, st_info, st_other, st_shndx, st_value, st_size)</summary>
[DualType(typeof(Symbol32), typeof(Symbol64))]
public interface IRegisters
{
    UInt32 Name { get; set; }
    /// <summary>
    /// Per ELF, the high four bits hold the binding and the low four bits hold the type.
    /// </summary>
    byte Info { get; set; }
    byte Other { get; set; }
    UInt16 SectionIndex { get; set; }
    UInt64 Value { get; set; }
    UInt64 Size { get; set; }
}
