/*
 * Spreads the edits of a TextDiff over a tree of presentable outline nodes, once per side of the
 * diff. For the old side it uses each node's PreviousVersionNode location and for the new side its
 * InnerNode location, sorts these spans, and sweeps the diff's pieces through a SpanIndex that
 * tracks which spans cover the current position. Each piece is cut at span boundaries and attached
 * to the covering span that ends soonest. Pieces no span covers are gathered and attached to a
 * synthetic placeholder root labelled as uncategorized edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;

static class SemanticOutlineBuilder2
{
	/// <summary>
	/// Unchanged blocks become whole-line ranges at column 0 on the chosen side; each edit of a
	/// changed block becomes a range on one line, except blank-line pairs. Blocks of other types
	/// are skipped.
	/// </summary>
	static IEnumerable<TextEdit> _EnumeratePatches(TextDiff diff, bool wantReverse)
	{
		foreach (var block in diff.Blocks)
		{
			var unchanged = block as TextDiff.UnchangedBlock;
			if (unchanged != null)
			{
				var hunk = unchanged.Block;
				int startLine = wantReverse ? hunk.NewStart : hunk.OldStart;
				int endLine = wantReverse ? hunk.NewEnd : hunk.OldEnd;
				yield return new TextEdit(new TextRange2(new SourceCoordinates(startLine, 0), new SourceCoordinates(endLine, 0)), unchanged);
				continue;
			}

			var changed = block as TextDiff.ChangeBlock;
			if (changed == null)
				continue;

			foreach (var edit in changed.Edits)
			{
				TextDiff.WhitespaceLinePair blankPair;
				if (edit.TryGetBlankPair(out blankPair))
					continue;

				var range = edit.Range;
				if (wantReverse)
					yield return new TextEdit(TextRange2.OnLine(changed.NewLine, range.NewStart, range.NewEnd), edit);
				else
					yield return new TextEdit(TextRange2.OnLine(changed.OldLine, range.OldStart, range.OldEnd), edit);
			}
		}
	}

	public static OutlineNode CreatePlaceholderNode()
	{
		// The SyntheticRootOutline target is what IsPlaceholderNode checks for.
		return new OutlineNode(null, new SyntheticRootOutline(), null, 0);
	}

	internal static bool IsPlaceholderNode(OutlineNode node)
	{
		return node.Target is SyntheticRootOutline;
	}

	public static PresentableSemanticOutlineNode BuildChangeOutline(TextDiff diff, 
															CaretOutlineController outlinePane, 
															IEnumerable<PresentableSemanticOutlineNode> oldNodes)
	{
		// Old patches must be cleared first, since AttachPatch only adds to a node's tracker.
		foreach (var node in oldNodes)
			node.ResetAttachedPatchesRecursively();

		List<TextEdit> oldChanges;
		List<TextEdit> newChanges;
		AttachPatchesForVersion(diff, oldNodes, false, out oldChanges);
		AttachPatchesForVersion(diff, oldNodes, true, out newChanges);

		PresentableSemanticOutlineNode rootNode = null;
		// When every piece found an owning node, both lists stay null and no root is built.
		if (oldChanges != null || newChanges != null)
		{
			rootNode = new PresentableSemanticOutlineNode(null, outlinePane, CreatePlaceholderNode(), null)
			{
				PreviousVersionNode = CreatePlaceholderNode()
			};

			// One list may be null while the other is not.
			foreach (var c in oldChanges.EnsureNotNull())
				rootNode.AttachPatch(c, false);
			foreach (var c in newChanges.EnsureNotNull())
				rootNode.AttachPatch(c, true);
		}

		return rootNode;
	}

	private static void AttachPatchesForVersion(
								TextDiff diff,
								IEnumerable<PresentableSemanticOutlineNode> oldNodes, bool wantCurrentRoot, out List<TextEdit> result)
	{
		var controllers = new List<OutlineChangeSpan>();
		_GetControllerNodes(oldNodes, controllers, wantCurrentRoot);

		result = null;

		// SpanIndex relies on this start-then-end order, and on pieces arriving with
		// non-decreasing positions, since its cursor only moves forward.
		controllers = controllers.OrderBy(c => c.Span.Start, SourceCoordinates.Comparer).ThenBy(c => c.Span.End, SourceCoordinates.Comparer).ToList();

		SpanIndex cursor = new SpanIndex(controllers);

		foreach (var patch in _EnumeratePatches(diff, wantCurrentRoot))
		{
			var fragment = patch;
			var remainingRange = fragment.Span.Start;
			do
			{
				var controller = cursor.FindSpanAt(remainingRange).Node;

				var controllerEnd = cursor.ClampToNextChange(fragment.Span.End);
				TextRange2 delta = new TextRange2(remainingRange, controllerEnd);

				// The result becomes the piece's subrange flag, and AttachPatch drops pieces where
				// it is false.
				bool isProbableRename = diff.IsSpanInText(delta, wantCurrentRoot);

				if (controller == null)
					(result ?? (result = new List<TextEdit>())).Add(fragment.WithRange(delta, isProbableRename));
				else
					controller?.AttachPatch(fragment.WithRange(delta, isProbableRename), wantCurrentRoot);

				remainingRange = controllerEnd;
			} while (remainingRange < fragment.Span.End);
		}
	}

	/// <summary>
	/// Walks depth first; on the old side nodes without a previous version have an invalid range
	/// and are left out, although their children are still visited.
	/// </summary>
	private static void _GetControllerNodes(IEnumerable<PresentableSemanticOutlineNode> oldNodes,
		List<OutlineChangeSpan> result,
		bool wantCurrentChanges)
	{
		foreach (var node in oldNodes.EnsureNotNull())
		{
			TextRange2 changedRange;
			if (wantCurrentChanges)
				changedRange = node.InnerNode.Location;
			else
				changedRange = node.PreviousVersionNode?.Location ?? TextRange2.Invalid;

			if (changedRange.IsValid)
				result.Add(new OutlineChangeSpan(node, changedRange));

			_GetControllerNodes(node.ChildrenIfCanRecurse, result, wantCurrentChanges);
		}
	}

	public struct OutlineChangeSpan
	{
		public TextRange2 Span;
		public PresentableSemanticOutlineNode Node;

		public OutlineChangeSpan(PresentableSemanticOutlineNode node, TextRange2 span)
		{
			Node = node;
			Span = span;
		}

		public override string ToString() => Node.ToString();
	}

	/// <summary>
	/// _Start is the next span not yet entered, and _ActiveIndices holds the spans covering the
	/// last position, ordered so that their ends decrease toward the tail.
	/// </summary>
	class SpanIndex
	{
		int _Start;
		List<OutlineChangeSpan> _Anchors = new List<OutlineChangeSpan>();
		List<int> _ActiveIndices = new List<int>();

		public SpanIndex(List<OutlineChangeSpan> anchors)
		{
			_Anchors = anchors;
		}

		public OutlineChangeSpan FindSpanAt(SourceCoordinates pos)
		{
			int startInterval = _ActiveIndices.Count;

			// Spans ending at or before pos sit at the tail because of that order, so popping from
			// the tail drops every finished span.
			while (startInterval > 0 && _Anchors[_ActiveIndices[startInterval - 1]].Span.End <= pos)
				startInterval--;

			if (startInterval < _ActiveIndices.Count)
				_ActiveIndices.RemoveRange(startInterval, _ActiveIndices.Count - startInterval);

			// Enters every span starting at or before pos, skipping those that already ended.
			for (; _Start < _Anchors.Count; _Start++)
			{
				if (SourceCoordinates.Comparer.Compare(_Anchors[_Start].Span.End, pos) <= 0)
				{
					_ActiveIndices.Remove(_Start);
					continue;
				}

				if (SourceCoordinates.Comparer.Compare(_Anchors[_Start].Span.Start, pos) > 0)
					break;

				//Find where to insert the next index
				int insertPos = _ActiveIndices.Count;
				// Keeps ends non-increasing; on equal ends the later-starting span lands nearer
				// the tail, so the inner span wins.
				while (insertPos > 0 && _Anchors[_ActiveIndices[insertPos - 1]].Span.End < _Anchors[_Start].Span.End)
					insertPos--;

				_ActiveIndices.Insert(insertPos, _Start);
			}

			// The default value has a null Node, which the caller treats as no owner.
			return _ActiveIndices.Count > 0 ? _Anchors[_ActiveIndices.Last()] : default(OutlineChangeSpan);
		}

		public SourceCoordinates ClampToNextChange(SourceCoordinates currentEnd)
		{
			// The piece is cut at whichever comes first: the end of the current owner or the start
			// of the next span not yet entered.
			if (_ActiveIndices.Count > 0 && _Anchors[_ActiveIndices.Last()].Span.End < currentEnd)
				currentEnd = _Anchors[_ActiveIndices.Last()].Span.End;

			if (_Start < _Anchors.Count && _Anchors[_Start].Span.Start < currentEnd)
				currentEnd = _Anchors[_Start].Span.Start;

			return currentEnd;
		}
	}

	/// <summary>
	/// Stands in as the target of the placeholder root; it has no children, invalid positions and a
	/// fixed label, and Lookup always throws.
	/// </summary>
	class SyntheticRootOutline : ISyntaxItem
	{
		const string UncategorizedLabel = "(uncaterogized edits)";

		readonly object _Value;
		readonly ISyntaxItem _Parent;
		readonly ISyntaxItem[] _Children = new ISyntaxItem[0];

		public object Value => _Value;

		public EditorFeatures Kind => EditorFeatures.None;

		public TextRange2 Owner => TextRange2.Invalid;

		public SourceCoordinates Position => SourceCoordinates.Invalid;

		public ISyntaxItem[] Children => _Children;

		public IReferenceResolver Copy()
		{
			return null;
		}

		public ISyntaxItem Parent => _Parent;

		public string DisplayName => UncategorizedLabel;

		public SymbolDisplay Scope => new SymbolDisplay(null, UncategorizedLabel, WatchOptions.None, null);

		public TextEditRange Lookup(TokenKind kind)
		{
			throw new NotSupportedException("Attempting to export a synthetic outline node");
		}

		public bool TryMatch(ref FileKey key)
		{
			return false;
		}

		public IndexableNameSubtype NameSubtype => IndexableNameSubtype.None;

		public override string ToString() => UncategorizedLabel;
	}
}
