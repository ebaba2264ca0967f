/*
 * Packs a version into one int, with major in bits 24 to 31, minor in bits 16 to 23 and build in
 * bits 0 to 15.
 */
using System;

public struct PackedVersion
{
	private readonly int _value;

	private PackedVersion(int value)
	{
		_value = value;
	}

	public override string ToString()
	{
		int major = _value >> 24 & 255;
		int minor = _value >> 16 & 255;
		int build = _value & 65535;
		// A zero build is left out: "1.2.3" parses to 0x01020003 and prints back the same, while
		// "1.2.0" prints as "1.2".
		if (build == 0)
			return string.Format("{0}.{1}", major, minor);
		return string.Format("{0}.{1}.{2}", major, minor, build);
	}

	public int Raw()
	{
		return _value;
	}

	public static PackedVersion FromInt(int value)
	{
		return new PackedVersion(value);
	}

	public static PackedVersion Parse(string text)
	{
		string[] parts = text.Split('.');
		if (parts.Length == 2)
			return new PackedVersion(int.Parse(parts[0]) << 24 | int.Parse(parts[1]) << 16);
		if (parts.Length == 3)
			return new PackedVersion(int.Parse(parts[0]) << 24 | int.Parse(parts[1]) << 16 | int.Parse(parts[2]));
		throw new Exception("Unsupported version format");
	}
}
