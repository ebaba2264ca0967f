/*
 * Plain data for an outline node's ID and its expanded state, plus highlight positions.
 */
using Dravidor.ObjectSystem;

namespace ZalmeZa.Parsing.SemanticOutline
{
	public struct OutlineNodeState
	{
		public string ID;
		public bool IsExpanded;
	}

	public enum SemanticTreeNodeHighlight
	{
		None, Bottom, Top
	}
}
