/*
 * Pairs a 64-bit kind code with a value for tagged display.
 */
using System;

public struct TypeValuePair {
	public UInt64 KindCode;
	public UInt64 Value;
	public KeyId Kind {
		// The upper 32 bits are dropped first, so 0x1_0000_0005 maps to 5.
		get { return (KeyId)(Int32)KindCode; }
	}
	public override string ToString() {
		return string.Format("{0} = {1:x8}", Kind, Value);
	}
}
