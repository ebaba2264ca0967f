/*
 * Finds the outline node under a source position for highlighting. The search starts from the
 * first parent-chain node containing the position, or from the given top-level nodes, and descends
 * while a child contains the position or shares its line. If it stops on a node with children, or
 * on nothing, the next sibling after the position becomes a top marker. Failing that, the last
 * descendant of the previous sibling becomes a bottom marker. BuildRange turns the result into a
 * HighlightRange.
 */
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using MeldeTia.Tools;
using System;
using System.Collections;
using System.Linq;

public static class SemanticNodeLocator
{
	public static HighlightResult LocateHighlight(SourceCoordinates pos, PresentableSemanticOutlineNode parent, System.Collections.Generic.IEnumerable<PresentableSemanticOutlineNode> nodes)
	{
		//First handle definitions in current parent
		PresentableSemanticOutlineNode currentParent = parent?.WalkParentChain(true)?.OfType<PresentableSemanticOutlineNode>().FirstOrDefault(who => who.InnerNode.Location.ContainsPosition(pos));
		PresentableSemanticOutlineNode found, prev, next;
		for (; ; )
		{
			var defs = currentParent?.ChildrenIfCanRecurse;
			// prev and next always come from the last level searched, not from higher levels.
			if ((found = PickDefinitionsFromNodes(defs ?? nodes, pos, out prev, out next)) == null)
			{
				found = currentParent;
				break;
			}
			// A node without children ends the descent as the match.
			if (found.ChildrenIfCanRecurse.IsNullOrEmpty())
				break;
			currentParent = found;
		}

		var result = new HighlightResult { Node = found };
		// Markers are only needed when nothing matched or the position lies among the children of
		// the match.
		if (found == null || found.ChildrenIfCanRecurse?.Count > 0)
		{
			if (next != null)
			{
				result.EndNode   = next;
				result.Highlight = SemanticTreeNodeHighlight.Top;
			}
			else if (prev != null)
			{
				// Descends through last children so the bottom marker is the deepest final node of
				// the previous sibling.
				while (prev != null && prev.ChildrenIfCanRecurse?.Count > 0)
					prev = prev.ChildNodes?.Last();
				result.EndNode   = prev;
				result.Highlight = SemanticTreeNodeHighlight.Bottom;
			}
		}

		return result;
	}

	static PresentableSemanticOutlineNode PickDefinitionsFromNodes(System.Collections.Generic.IEnumerable<PresentableSemanticOutlineNode> nodes, SourceCoordinates pos, out PresentableSemanticOutlineNode prev, out PresentableSemanticOutlineNode next)
	{
		// inSequence is a node containing the position. afterLastLine is the last node whose line
		// span includes the position's line, dropped if it has children. Because containment
		// breaks the loop, prev and next only see nodes before the match.
		PresentableSemanticOutlineNode inSequence = null, afterLastLine = null;
		prev = next = null;
		foreach (PresentableSemanticOutlineNode def in (nodes ?? Enumerable.Empty<PresentableSemanticOutlineNode>()).OfType<PresentableSemanticOutlineNode>())
		{
			var range = def.InnerNode.Location;
			if (range.ContainsPosition(pos))
			{
				inSequence = def;
				break;
			}
			if (pos.Line >= range.Start.Line && pos.Line <= range.End.Line)
				afterLastLine = def;

			// prev ends as the last node ending before pos; next is the first node starting after
			// it.
			if (range.End < pos)
				prev = def;
			else if (range.Start > pos && next == null)
				next = def;
		}
		if (afterLastLine?.ChildNodes?.Count > 0)
			afterLastLine = null;
		return (inSequence ?? afterLastLine);
	}

	public struct HighlightResult
	{
		public PresentableSemanticOutlineNode Node;
		public PresentableSemanticOutlineNode EndNode;
		public SemanticTreeNodeHighlight Highlight;

		/// <summary>
		/// With an EndNode, HighlightStart is null, so the range covers only that marker node.
		/// </summary>
		PresentableSemanticOutlineNode BestTop => EndNode ?? Node;
		PresentableSemanticOutlineNode HighlightStart => EndNode != null ? null : Node;
		public HighlightRange BuildRange()
		{
			// ParentNode is the nearest chain node flagged Basic, left null when it is the range
			// start itself.
			var visibleRoot = Node?.WalkParentChain(true).OfType<PresentableSemanticOutlineNode>().FirstOrDefault(global => (global.InnerNode.Flags & EditorFeatures.Basic) != 0);
			return new HighlightRange(HighlightStart, BestTop) { NextNode = EndNode, Highlight = Highlight, SourceNode = Node, ParentNode = (visibleRoot != HighlightStart) ? visibleRoot : null };
		}
	}

	public struct HighlightRange
	{
		public readonly PresentableSemanticOutlineNode FirstNode;
		public readonly PresentableSemanticOutlineNode LastNode;
		public PresentableSemanticOutlineNode ParentNode;
		public PresentableSemanticOutlineNode NextNode;
		public SemanticTreeNodeHighlight Highlight;
		public PresentableSemanticOutlineNode SourceNode;

		public HighlightRange(PresentableSemanticOutlineNode firstNode, PresentableSemanticOutlineNode lastNode = null)
		{
			FirstNode  = firstNode;
			// Omitting lastNode gives a one-node range.
			LastNode   = lastNode ?? firstNode;
			SourceNode = null;
			ParentNode = NextNode = null;
			Highlight  = SemanticTreeNodeHighlight.None;
		}
	}
}
