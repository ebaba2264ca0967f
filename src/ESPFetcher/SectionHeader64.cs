/*
 * Lays out the 64-bit ELF section header for marshalling and exposes it through IBitfieldRecord
 * with no narrowing. The layout is 4 + 4 + 4·8 + 4 + 4 + 2·8 = 64 bytes, with Link and Info placed
 * between the 8-byte fields. It also carries allocation and file-data tests.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
class SectionHeader64 : IBitfieldRecord {
	public UInt32 Name;
	public UInt32 Type;
	public UInt64 Flags;
	public UInt64 Address;
	public UInt64 Offset;
	public UInt64 Size;
	public UInt32 Link;
	public UInt32 Info;
	public UInt64 AddressAlignment;
	public UInt64 EntrySize;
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
		set { Flags = value; }
	}
	UInt64 IBitfieldRecord.Address {
		get { return Address; }
		set { Address = value; }
	}
	UInt64 IBitfieldRecord.Offset {
		get { return Offset; }
		set { Offset = value; }
	}
	UInt64 IBitfieldRecord.Size {
		get { return Size; }
		set { Size = value; }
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
		set { AddressAlignment = value; }
	}
	UInt64 IBitfieldRecord.EntrySize {
		get { return EntrySize; }
		set { EntrySize = value; }
	}
	public bool IsAllocated {
		// This tests only bit 0x2 of the 64-bit flags, the ELF marker for a section that occupies
		// memory while the program runs.
		get { return (Flags & 0x00000002) != 0; }
	}
	public bool HasFileData {
		// Section type 8 holds no file bytes, so reading at Offset would return data that belongs
		// to something else.
		get { return Type != 8; }
	}
	public IBitfieldRecord Clone() {
		// The fields are all value types, so the shallow copy is complete.
		return (SectionHeader64)this.MemberwiseClone();
	}
}
