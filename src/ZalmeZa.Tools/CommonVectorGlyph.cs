/*
 * Glyph names, plus diff text kinds in which Added and Deleted alias New (1) and Removed (2).
 */
using Dravidor.ObjectSystem;

namespace ZalmeZa.Tools
{
	public enum CommonVectorGlyph
	{
		None,
		Edit, Glasses, Robot, Lightning, Steps, Checkmark, Error, DiamondIcon, DiamondIconArrow
	}

	public enum DiffTextKind { Normal, New, Removed, Added = New, Deleted = Removed }
}
