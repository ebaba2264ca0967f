/*
 * Holds one reference entry: an address, a type code, a symbol index and an optional addend, with
 * a one-line text form for display.
 */
using System;
using System.Collections.Generic;

public struct MemberReference {
	public UInt64 Address;
	public Int32 Type;
	public Int32 SymbolIndex;
	public UInt64? Addend;
	public bool HasCategory {
		get { return Type != 0; }
	}
	public override string ToString() {
		// A null Addend prints as 0x0, so a missing addend looks the same as a zero one.
		return string.Format("0x{0:x8} => #{1}+0x{2:x} (Type={3})", Address, SymbolIndex, Addend.GetValueOrDefault(), Type);
	}
}
