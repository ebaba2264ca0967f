using System;

/// <summary>An ELF symbol table entry: Control = st_name, Status = st_info, Mode = st_other, Port = st_shndx, Address = st_value, Value = st_size</summary>
[DualType(typeof(Symbol32), typeof(Symbol64))]
public interface IRegisters
{
    UInt32 Control { get; set; }
    byte Status { get; set; }
    byte Mode { get; set; }
    UInt16 Port { get; set; }
    UInt64 Address { get; set; }
    UInt64 Value { get; set; }
}
