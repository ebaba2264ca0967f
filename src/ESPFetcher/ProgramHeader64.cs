/*
 * Lays out the 64-bit ELF program header for marshalling and exposes it through IBitFields with no
 * conversion. Flags sits second, right after Type, so the six UInt64 fields stay 8-byte aligned,
 * giving 4 + 4 + 6·8 = 56 bytes.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
class ProgramHeader64 : IBitFields {
	public UInt32 Type;
	public UInt32 Flags;
	public UInt64 Offset;
	public UInt64 VirtualAddress;
	public UInt64 PhysicalAddress;
	public UInt64 FileSize;
	public UInt64 MemorySize;
	public UInt64 Alignment;
	UInt32 IBitFields.Type {
		get { return Type; }
		set { Type = value; }
	}
	UInt32 IBitFields.Flags {
		get { return Flags; }
		set { Flags = value; }
	}
	UInt64 IBitFields.Offset {
		get { return Offset; }
		set { Offset = value; }
	}
	UInt64 IBitFields.VirtualAddress {
		get { return VirtualAddress; }
		set { VirtualAddress = value; }
	}
	UInt64 IBitFields.PhysicalAddress {
		get { return PhysicalAddress; }
		set { PhysicalAddress = value; }
	}
	UInt64 IBitFields.FileSize {
		get { return FileSize; }
		set { FileSize = value; }
	}
	UInt64 IBitFields.MemorySize {
		get { return MemorySize; }
		set { MemorySize = value; }
	}
	UInt64 IBitFields.Alignment {
		get { return Alignment; }
		set { Alignment = value; }
	}
	/// <summary>
	/// All fields are value types, so this shallow copy is independent of the original.
	/// </summary>
	public IBitFields Clone() {
		return (ProgramHeader64)this.MemberwiseClone();
	}
}
