using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
class ProgramHeader64 : IBitFields {
	public UInt32 Type;
	public UInt32 Flags;
	public UInt64 Offset2;
	public UInt64 VirtualAddress;
	public UInt64 PhysicalAddress;
	public UInt64 FileSize;
	public UInt64 MemorySize;
	public UInt64 Alignment;
	UInt32 IBitFields.Flags0 {
		get { return Type; }
		set { Type = value; }
	}
	UInt32 IBitFields.Flags1 {
		get { return Flags; }
		set { Flags = value; }
	}
	UInt64 IBitFields.Mask0 {
		get { return Offset2; }
		set { Offset2 = value; }
	}
	UInt64 IBitFields.Mask1 {
		get { return VirtualAddress; }
		set { VirtualAddress = value; }
	}
	UInt64 IBitFields.Offset {
		get { return PhysicalAddress; }
		set { PhysicalAddress = value; }
	}
	UInt64 IBitFields.Length {
		get { return FileSize; }
		set { FileSize = value; }
	}
	UInt64 IBitFields.Extra0 {
		get { return MemorySize; }
		set { MemorySize = value; }
	}
	UInt64 IBitFields.Extra1 {
		get { return Alignment; }
		set { Alignment = value; }
	}
	public IBitFields Clone() {
		return (ProgramHeader64)this.MemberwiseClone();
	}
}
