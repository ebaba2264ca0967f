/*
 * Lays out the 32-bit ELF program header so it can be marshalled from bytes. It widens its fields
 * to the 64-bit IBitFields shape, so callers can handle 32-bit and 64-bit headers alike. Eight
 * UInt32 fields make a 32-byte record.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
class ProgramHeader32 : IBitFields {
	public UInt32 Type;
	public UInt32 Offset;
	public UInt32 VirtualAddress;
	public UInt32 PhysicalAddress;
	public UInt32 FileSize;
	public UInt32 MemorySize;
	public UInt32 Flags;
	public UInt32 Alignment;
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
		// Every 64-bit setter here keeps only the low 32 bits in an unchecked context. For
		// example, 0x1_0000_0010 is stored as 0x10.
		set { Offset = (UInt32)value; }
	}
	UInt64 IBitFields.VirtualAddress {
		get { return VirtualAddress; }
		set { VirtualAddress = (UInt32)value; }
	}
	UInt64 IBitFields.PhysicalAddress {
		get { return PhysicalAddress; }
		set { PhysicalAddress = (UInt32)value; }
	}
	UInt64 IBitFields.FileSize {
		get { return FileSize; }
		set { FileSize = (UInt32)value; }
	}
	UInt64 IBitFields.MemorySize {
		get { return MemorySize; }
		set { MemorySize = (UInt32)value; }
	}
	UInt64 IBitFields.Alignment {
		get { return Alignment; }
		set { Alignment = (UInt32)value; }
	}
	public IBitFields Clone() {
		// MemberwiseClone makes a shallow copy, but every field is a value type, so the clone
		// shares no state with the original.
		return (ProgramHeader32)this.MemberwiseClone();
	}
}
