/*
 * Diffs a previous list of outline nodes against a new list by display name and produces
 * presentable nodes marked matched, removed or new. Each matched node gets a child builder over
 * the previous node's flattened children. A name limit is chosen so names are as distinct as
 * possible. Mismatched regions with entries on both sides are then refined with a map from new
 * text lines to old text lines. This line map is computed from the TextDiff on first use and
 * cached per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;
using MeldeTia.Tools;

class SemanticOutlineBuilder
{
	private readonly CaretOutlineController resolver;
	private readonly TextDiff        tree;
	private readonly OutlineNode[]    prevElements;
	private          int[]             lineMapCache;

	public SemanticOutlineBuilder(CaretOutlineController resolver, TextDiff tree, IEnumerable<OutlineNode> prevElements)
	{
		this.resolver     = resolver;
		this.tree         = tree;
		this.prevElements = prevElements.ToArray();
	}

	public static int CountDuplicateRounds(IEnumerable<OutlineNode> elements)
	{
		// sentinel is the duplicate count with no limit, computed once when the first limit still
		// leaves duplicates.
		int? sentinel = null;
		for (int i = 0; ; i++)
		{
			int duplicates = CountDuplicateNames(elements, i);
			if (duplicates == 0)
				return i;

			if (sentinel == null)
				sentinel = CountDuplicateNames(elements, int.MaxValue);

			// Returns the first limit whose duplicates are either none or no more than with no
			// limit.
			if (duplicates == sentinel)
				return i;
		}
	}

	private static int CountDuplicateNames(IEnumerable<OutlineNode> elements, int firstCharacters)
	{
		HashSet<string> hashset  = new HashSet<string>();
		int             duplicates = 0;
		foreach (var element in elements)
		{
			var name = SegmentExtensions.GetDisplayName(element.Identity, firstCharacters);
			// Null names are ignored. Each repeat after the first counts once, so three equal
			// names give 2.
			if (name == null)
				continue;
			if (hashset.Contains(name))
				duplicates++;
			hashset.Add(name);
		}

		return duplicates;
	}

	private int[] EnsureLineMap()
	{
		if (lineMapCache != null)
			return lineMapCache;
		var lineMap = new int[tree.NewText.LineCount];
		var tracker = default(DiffUtils.UnchangedRangeTracker);
		// Entries store the old line plus one, so unmapped new lines stay 0 and become -1 after
		// the later subtraction.
		DiffUtils.MatchCallback callback = (oldLine, newLine) => lineMap[newLine] = oldLine + 1;
		foreach (var node in tree.Blocks)
			switch (node)
			{
				case TextDiff.UnchangedBlock unchanged:
					tracker.TakeUnchangedBefore(unchanged.Block).InvokeEach(callback);
					break;
				case TextDiff.ChangeBlock change:
					tracker.TakeChangeAt(change.OldLine, change.NewLine).InvokeEach(callback);
					// The first new line of a change block is mapped to its first old line.
					lineMap[change.NewLine] = change.OldLine + 1;
					break;
			}
		tracker.TakeUnchangedUpTo(tree.OldText.LineCount, tree.NewText.LineCount).InvokeEach(callback);

		return lineMapCache = lineMap;
	}

	public PresentableSemanticOutlineNode[] BuildDiffNodes(IEnumerable<OutlineNode> newElements, PresentableSemanticOutlineNode parent)
	{
		var newElementsArray = newElements.ToArray();
		int commonPrefix     = CountDuplicateRounds(prevElements.Concat(newElementsArray));
		// Null names become empty strings so the sequence diff always compares strings.
		var allPrevNames = prevElements.ArraySelect(element => SegmentExtensions.GetDisplayName(element.Identity, commonPrefix) ?? "");
		var comparison      =
		        SequenceDiff.Compute(allPrevNames, newElementsArray.ArraySelect(element => SegmentExtensions.GetDisplayName(element.Identity, commonPrefix) ?? ""),
		                                        StringComparer.OrdinalIgnoreCase);
		var nodes      = new List<PresentableSemanticOutlineNode>();
		foreach (var hole in HunkMatcher.Split(comparison, prevElements.Length, newElementsArray.Length))
		{
			// A region where both sides differ may hold reordered or renamed nodes, so elements
			// are paired by line rather than by name.
			if (!hole.IsMatch && hole.CountA > 0 && hole.CountB > 0)
			{
				//Apparently the sequence changed order
				var lineMap     = EnsureLineMap();
				var newPositions = new int[hole.CountB];
				int        prevIdx      = 0;
				for (int i = 0; i < hole.CountB; i++)
				{
					// Line in the old text of this new element, or -1 if it has none.
					int line = lineMap.TryGet(newElementsArray[hole.IndexB + i].Coordinates.Line) - 1;
					newPositions[i] = -1;
					for (; prevIdx < hole.CountA; prevIdx++)
					{
						int prevLine = prevElements[hole.IndexA + prevIdx].Coordinates.Line;
						if (prevLine == line)
						{
							newPositions[i] = prevIdx;
							break;
						}
						if (prevLine > line)
							break;
					}
				}
				foreach (var shuffled in HunkMatcher.ReconstructEdits(hole.ToHunk(), newPositions))
					AddNode(parent, newElementsArray, nodes, shuffled);
			}
			else
				AddNode(parent, newElementsArray, nodes, hole);
		}

		return nodes.ToArray();

	}

	private void AddNode(PresentableSemanticOutlineNode parent, OutlineNode[] newElementsArray, List<PresentableSemanticOutlineNode> nodes,
	                     HunkMatcher.Segment hole)
	{
		// Matched pairs carry both versions and a partner builder for their children; otherwise
		// removals are listed before additions.
		if (hole.IsMatch)
		{
			for (int i = 0; i < hole.Count; i++)
			{
				var prevVersion = prevElements[hole.IndexA + i];
				var partner     = MakePartner(prevVersion);
				nodes.Add(new PresentableSemanticOutlineNode(parent, resolver, newElementsArray[hole.IndexB + i], partner){PreviousVersionNode = prevVersion});
			}
		}
		else
		{
			for (int i = 0; i < hole.CountA; i++)
				nodes.Add(new PresentableSemanticOutlineNode(parent, resolver, prevElements[hole.IndexA + i], null) {DiffState = DiffTextKind.Removed});
			for (int i = 0; i < hole.CountB; i++)
				nodes.Add(new PresentableSemanticOutlineNode(parent, resolver, newElementsArray[hole.IndexB + i], null) {DiffState = DiffTextKind.New});
		}
	}

	private SemanticOutlineBuilder MakePartner(OutlineNode prevVersion)
	{
		// Nodes flagged Rulers get no child diff.
		if ((prevVersion.Flags & EditorFeatures.Rulers) != 0)
			return null;
		return new SemanticOutlineBuilder(resolver, tree, CaretOutlineController.FlattenNodes(prevVersion.Children.Nodes));
	}
}
