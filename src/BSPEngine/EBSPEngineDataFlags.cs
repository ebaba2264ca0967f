/*
 * Memory flags are powers of two, so they combine bitwise.
 */
using System;
using System.Xml.Serialization;
using MeldeTia;
using MeldeTia.Collections;

namespace BSPEngine
{
	[Flags]
	public enum MCUMemoryFlags
	{
		None = 0,
		HideInMemoryExplorer = 1,
		IsDefaultFLASH = 2,
		NoSoftwareBreakpoints = 4,
	}
}
