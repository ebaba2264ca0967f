/*
 * Byte-sized symbol kinds for indexing: None is 0, the keyed kinds run from 1 to 5, and Limit is
 * 6.
 */
using Dravidor.ObjectSystem;

namespace ZalmeZa.SymbolIndexes
{
	public enum IndexableNameSubtype : byte
	{
		None,

		[Key("Namespaces", null)] Namespace,
		[Key("Classes/Structs", null)] Class,
		[Key("Functions/Methods", null)] Function,
		[Key("Fields", null)] Variable,
		[Key("Constants", null)] Constant,

		Limit
	}
}
