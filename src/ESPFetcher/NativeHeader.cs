using System;
using System.Runtime.InteropServices;

/// <summary>The 32-bit ELF file header (Elf32_Ehdr); Elf64Header is the 64-bit one</summary>
[StructLayout(LayoutKind.Sequential)]
class NativeHeader : IRegisterBank {
	/// <summary>
	/// Sequential layout must follow the Elf32_Ehdr field order and sizes exactly. Moving or
	/// retyping a field breaks marshalling from the file bytes.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public Byte[] Identification;
	public UInt16 Type;
	public UInt16 Machine;
	public UInt32 Version;
	public UInt32 Entry;
	public UInt32 ProgramHeaderOffset;
	public UInt32 SectionHeaderOffset;
	public UInt32 Flags;
	public UInt16 HeaderSize;
	public UInt16 ProgramHeaderEntrySize;
	public UInt16 ProgramHeaderCount;
	public UInt16 SectionHeaderEntrySize;
	public UInt16 SectionHeaderCount;
	public UInt16 SectionNameIndex;
	/// <summary>
	/// Each IRegisterBank member maps to one header field, in declaration order.
	/// </summary>
	UInt16 IRegisterBank.Control {
		get { return Type; }
		set { Type = value; }
	}
	UInt16 IRegisterBank.Flags {
		get { return Machine; }
		set { Machine = value; }
	}
	UInt32 IRegisterBank.Timer {
		get { return Version; }
		set { Version = value; }
	}
	UInt64 IRegisterBank.Capture {
		get { return Entry; }
		// The 64-bit setters keep only the low 32 bits, because the 32-bit header has no room for
		// more.
		set { Entry = (UInt32)value; }
	}
	UInt64 IRegisterBank.Compare {
		get { return ProgramHeaderOffset; }
		set { ProgramHeaderOffset = (UInt32)value; }
	}
	UInt64 IRegisterBank.Reload {
		get { return SectionHeaderOffset; }
		set { SectionHeaderOffset = (UInt32)value; }
	}
	UInt32 IRegisterBank.Prescaler {
		get { return Flags; }
		set { Flags = value; }
	}
	UInt16 IRegisterBank.Mode {
		get { return HeaderSize; }
		set { HeaderSize = value; }
	}
	UInt16 IRegisterBank.Period {
		get { return ProgramHeaderEntrySize; }
		set { ProgramHeaderEntrySize = value; }
	}
	UInt16 IRegisterBank.Duty {
		get { return ProgramHeaderCount; }
		set { ProgramHeaderCount = value; }
	}
	UInt16 IRegisterBank.Deadtime {
		get { return SectionHeaderEntrySize; }
		set { SectionHeaderEntrySize = value; }
	}
	UInt16 IRegisterBank.Interrupt {
		get { return SectionHeaderCount; }
		set { SectionHeaderCount = value; }
	}
	UInt16 IRegisterBank.Enable {
		get { return SectionNameIndex; }
		set { SectionNameIndex = value; }
	}
	public bool Running {
		get { return false; }
	}
	public bool Overflow {
		// Byte 5 of e_ident is EI_DATA, where 2 means big-endian (ELFDATA2MSB).
		get { return Identification[5] == 2; }
	}
}
