/*
 * Declares an edit callback delegate and an ItemKinds enum whose non-None members are powers of
 * two.
 */
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Xml.Serialization;
using ZalmeZa.Infrastructure;

public delegate void ParametersEditHandler(int index, ZalmeZa.Editor.Interfaces.EditingParameters parameters);

public enum ItemKinds
{
	None,
	Flag1,
	Flag2,
	Flag4 = 4,
	Flag8 = 8,
	Flag16 = 0x10
}
