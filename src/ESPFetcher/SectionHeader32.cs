/*
 * Lays out the 32-bit ELF section header, ten UInt32 fields making 40 bytes, so it can be
 * marshalled from a section table. It presents that header through the wider IBitfieldRecord
 * shape. It also offers flag and type tests and a short display string.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
class SectionHeader32 : IBitfieldRecord {
	public UInt32 Name;
	public UInt32 Type;
	public UInt32 Flags;
	public UInt32 Address;
	public UInt32 Offset;
	public UInt32 Size;
	public UInt32 Link;
	public UInt32 Info;
	public UInt32 AddressAlignment;
	public UInt32 EntrySize;
	UInt32 IBitfieldRecord.Name {
		get { return Name; }
		set { Name = value; }
	}
	UInt32 IBitfieldRecord.Type {
		get { return Type; }
		set { Type = value; }
	}
	UInt64 IBitfieldRecord.Flags {
		get { return Flags; }
		// The 64-bit interface setters truncate to the low 32 bits, so values above 0xFFFFFFFF
		// lose their high part.
		set { Flags = (UInt32)value; }
	}
	UInt64 IBitfieldRecord.Address {
		get { return Address; }
		set { Address = (UInt32)value; }
	}
	UInt64 IBitfieldRecord.Offset {
		get { return Offset; }
		set { Offset = (UInt32)value; }
	}
	UInt64 IBitfieldRecord.Size {
		get { return Size; }
		set { Size = (UInt32)value; }
	}
	UInt32 IBitfieldRecord.Link {
		get { return Link; }
		set { Link = value; }
	}
	UInt32 IBitfieldRecord.Info {
		get { return Info; }
		set { Info = value; }
	}
	UInt64 IBitfieldRecord.AddressAlignment {
		get { return AddressAlignment; }
		set { AddressAlignment = (UInt32)value; }
	}
	UInt64 IBitfieldRecord.EntrySize {
		get { return EntrySize; }
		set { EntrySize = (UInt32)value; }
	}
	public bool IsAllocated {
		// Bit 0x2 is the ELF flag for a section that occupies memory at run time.
		get { return (Flags & 0x00000002) != 0; }
	}
	public bool HasFileData {
		// ELF section type 8 takes no bytes in the file, so Offset does not point at real
		// contents.
		get { return Type != 8; }
	}
	public override string ToString() {
		// Address and Size are padded to eight hex digits, so an address of 0x400 prints as
		// 0x00000400.
		return string.Format("Section at 0x{0:x8}, size=0x{1:x8}", Address, Size);
	}
	public IBitfieldRecord Clone() {
		// A shallow copy is enough here because every field is a value type.
		return (SectionHeader32)this.MemberwiseClone();
	}
}
