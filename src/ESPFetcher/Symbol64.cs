/*
 * Lays out the 64-bit ELF symbol entry for marshalling and exposes it through IRegisters without
 * conversion. The small fields come first, so Value and Size fall on 8-byte boundaries, giving 24
 * bytes.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
class Symbol64 : IRegisters {
	public UInt32 Name;
	public byte Info;
	public byte Other;
	public UInt16 SectionIndex;
	public UInt64 Value;
	public UInt64 Size;
	UInt32 IRegisters.Name {
		get { return Name; }
		set { Name = value; }
	}
	byte IRegisters.Info {
		get { return Info; }
		set { Info = value; }
	}
	byte IRegisters.Other {
		get { return Other; }
		set { Other = value; }
	}
	UInt16 IRegisters.SectionIndex {
		get { return SectionIndex; }
		set { SectionIndex = value; }
	}
	UInt64 IRegisters.Value {
		get { return Value; }
		set { Value = value; }
	}
	UInt64 IRegisters.Size {
		get { return Size; }
		set { Size = value; }
	}
}
