/*
 * Groups semantic outline nodes that lie wholly above each diff range into hunks. BuildChanges
 * first turns the diff blocks into an ordered list of line ranges. DiffBuilder then walks the
 * nodes depth first, with a cursor into that list. Nodes that end before the current range are
 * merged into one hunk, and a node that reaches into the range closes the hunk and is searched
 * through its children. This assumes the nodes and the ranges are both ordered by line.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

public class SemanticOutlineDiff
{
    private readonly PresentableSemanticOutlineNode[] _nodes;
    private readonly TextDiff _diff;
    private readonly ISession _session;
    public readonly int MaxDepth;

    public SemanticOutlineDiff(PresentableSemanticOutlineNode[] nodes, TextDiff diff, ISession session, int maxDepth)
    {
        _nodes = nodes;
        _diff = diff;
        _session = session;
        MaxDepth = maxDepth;
    }

    public List<DiffHunk> BuildChanges()
    {
        var ranges = new List<TextRange2>();
        foreach (TextDiff.DiffBlock block in _diff.Blocks)
        {
            if (block is TextDiff.ChangeBlock change)
                ranges.Add(TextRange2.FromLine(change.NewLine, 0, int.MaxValue));
            else if (block is TextDiff.UnchangedBlock unchanged)
                ranges.Add(unchanged.Right);
        }

        var builder = new DiffBuilder(ranges);
        builder.Collect(_nodes);
        return builder.Results;
    }

    /// <summary>
    /// Before is the first node of a run, After is the last and MatchCount counts them. With a
    /// count of 5, DisplayText reads "Before + 4 other unchanged items".
    /// </summary>
    public struct DiffHunk
    {
        public PresentableSemanticOutlineNode Before;
        public PresentableSemanticOutlineNode After;
        public int MatchCount;

        public string DisplayText
        {
            get
            {
                if (MatchCount == 1)
                    return Before?.ToString();
                if (MatchCount == 2)
                    return $"{Before}, {After}";
                return $"{Before} + {MatchCount - 1} other unchanged items";
            }
        }

        public override string ToString() => $"{Before} - {After}";
    }

    private class DiffBuilder
    {
        private List<TextRange2> _ranges;
        /// <summary>
        /// The cursor is shared by all recursive Collect calls and only ever moves forward, so a
        /// child walk never goes back over a range that was already passed.
        /// </summary>
        private int _index;
        public readonly List<DiffHunk> Results = new List<DiffHunk>();

        public DiffBuilder(List<TextRange2> ranges)
        {
            _ranges = ranges;
        }

        public void Collect(IEnumerable<PresentableSemanticOutlineNode> nodes)
        {
            var hunk = default(DiffHunk);
            foreach (var node in nodes.EnsureNotNull())
            {
                // Removed nodes neither join a hunk nor get searched for children.
                if (node.DiffState == DiffTextKind.Removed)
                    continue;

                // Moves past every range whose last covered line comes before this node's start,
                // closing the open hunk at each step so that no hunk spans a range boundary.
                while (_index < _ranges.Count && GetLastCoveredLine(CurrentRange?.End) < node.InnerNode.Range.Start.Line)
                {
                    if (hunk.Before != null)
                    {
                        Results.Add(hunk);
                        hunk = default(DiffHunk);
                    }
                    _index++;
                }

                // A node that ends before the current range starts, or any node once the ranges
                // run out, extends the open hunk.
                if (PrecedesCurrentRange(node))
                {
                    if (hunk.Before == null)
                        hunk.Before = node;
                    hunk.After = node;
                    hunk.MatchCount++;
                }
                else
                {
                    if (hunk.Before != null)
                    {
                        Results.Add(hunk);
                        hunk = default(DiffHunk);
                    }
                    // The recursion starts its own local hunk, so a run at the parent level never
                    // merges with nodes inside a child.
                    Collect(node.ChildrenIfCanRecurse);
                }
            }

            // Each recursion level closes its own last run here.
            if (hunk.Before != null)
                Results.Add(hunk);
        }

        private int? GetLastCoveredLine(SourceCoordinates? position)
        {
            if (!position.HasValue)
                return null;
            if (position.Value.CharOffset == 0)
                return position.Value.Line - 1;
            return position.Value.Line;
        }

        private TextRange2? CurrentRange
        {
            get
            {
                if (_index < _ranges.Count)
                    return _ranges[_index];
                return null;
            }
        }

        private bool PrecedesCurrentRange(PresentableSemanticOutlineNode node)
        {
            if (_index >= _ranges.Count)
                return true;
            // The comparison is strict, so a node that ends on the range's first line counts as
            // overlapping and is searched through its children.
            if (_ranges[_index].Start.Line > node.InnerNode.Range.End.Line)
                return true;
            return false;
        }
    }
}
