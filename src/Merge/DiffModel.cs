/*
 * Computes a two-level text diff between an old and a new document: lines are first aligned after
 * all whitespace is removed, then each differing line pair is broken into token-level edits inside
 * the line. The constructor walks the line hunks in order and fills Blocks with ChangeBlock
 * entries (intra-line character edits plus a possible line-ending change) and UnchangedBlock
 * entries (line ranges kept as line hunks). BuildRenderItems turns Blocks into TextEdit2 items
 * from the end of the text backwards, while EnumerateEdits exposes the same blocks in forward
 * order as IPanelState items. Options are bit flags: the Read flag (IgnoreWhitespace) strips CR
 * before LF and changes how render items compare, and the Write flag turns off token-level
 * refinement of hunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;
using MeldeTia.Tools;

public partial class TextDiff
{
    /// <summary>
    /// Diff blocks in document order, built once by the constructor; BuildRenderItems reads them
    /// back to front.
    /// </summary>
    public readonly DiffBlock[] Blocks;
    public readonly LineDocument OldText;
    public readonly LineDocument NewText;
    private readonly AccessMask options;

    public string Label { get; set; }

    /// <summary>
    /// Loads both files, builds the model and returns its render items in one call.
    /// </summary>
    public static TextEdit2[] Diff(string oldPath, string newPath, AccessMask options)
    {
        var model = new TextDiff(oldPath, newPath, options);
        return model.BuildRenderItems();
    }

    /// <summary>
    /// Drops every space, tab, CR and LF and joins the remaining runs, e.g. "  int  x = 1;\r\n"
    /// becomes "intx=1;". Lines are aligned on this form, so lines that differ only in whitespace
    /// count as equal at line level; "a b" and "ab" also compare equal.
    /// </summary>
    private static string NormalizeLine(string line)
    {
        var result = new StringBuilder();
        // Start index of the current non-whitespace run, or -1 while between runs.
        int wordStart = -1;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            bool isSpace = ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n';
            if (!isSpace)
            {
                if (wordStart == -1)
                    wordStart = i;
            }
            else if (wordStart != -1)
            {
                result.Append(line, wordStart, i - wordStart);
                wordStart = -1;
            }
        }
        // Flushes a run that reaches the end of the line with no whitespace after it.
        if (wordStart != -1)
            result.Append(line, wordStart, line.Length - wordStart);
        return result.ToString();
    }

    /// <summary>
    /// Diffs one old line against one new line at token level. Trailing newlines are removed first
    /// and kept as line endings so TryGetRenderItem can report a changed ending on its own; the
    /// hunks are rebased to character offsets into the stripped texts, which DiffEdit relies on
    /// when it calls Substring.
    /// </summary>
    private ChangeBlock DoLineEdits(int lineA, int lineB, string textA, string textB)
    {
        string endingA = StringTools.StripTrailingNewlines(ref textA);
        string endingB = StringTools.StripTrailingNewlines(ref textB);
        var tokensA = DiffUtils.Tokenize(textA, 0, false).ToArray();
        var tokensB = DiffUtils.Tokenize(textB, 0, false).ToArray();
        // Tokens are compared by their text only, with ordinal equality.
        var hunks = SequenceDiff.Compute(tokensA.Select(t => t.Text).ToArray(), tokensB.Select(t => t.Text).ToArray(), StringComparer.Ordinal);

        var edits = new List<SequenceDiff.DiffHunk>();
        foreach (var hunk in DiffUtils.FilterRecords(hunks, tokensA.Length, i => !DataExtensions.IsNonTrivial(tokensA[i].Text)))
            edits.Add(DiffUtils.Rebase(hunk, tokensA, tokensB, textA.Length, textB.Length));

        return new ChangeBlock(lineA, lineB, textA, textB, edits.ToArray(), endingA, endingB);
    }

    private bool HasOption(AccessMask flag)
    {
        // True when any bit of flag is set in options.
        return (options & flag) != 0;
    }

    /// <summary>
    /// Same bit that the constructor and BuildRenderItems test directly.
    /// </summary>
    public bool IgnoreWhitespace => HasOption(AccessMask.Read);

    public static LineDocument LoadText(string path)
    {
        return LineDocument.Create(path, true);
    }

    /// <summary>
    /// SourceInput loads both files and computes the line hunks before the main constructor runs.
    /// </summary>
    public TextDiff(string oldPath, string newPath, AccessMask options = AccessMask.None) : this(new SourceInput(oldPath, newPath), options)
    {
    }

    private TextDiff(SourceInput input, AccessMask options) : this(input.OldText, input.NewText, input.Lines, options)
    {
    }

    /// <summary>
    /// Lines between hunks in compareLines are assumed to pair one-to-one, old with new, which the
    /// corrupt-record check below verifies.
    /// </summary>
    public TextDiff(LineDocument oldText, LineDocument newText, IEnumerable<SequenceDiff.DiffHunk> compareLines, AccessMask options = AccessMask.None)
    {
        this.options = options;
        OldText = oldText;
        NewText = newText;
        // With the Write flag set, every hunk the filter passes through becomes one
        // UnchangedBlock, including one-line replacements.
        bool trivialLines = !HasOption(AccessMask.Write);
        var list = new List<DiffBlock>();

        var la = OldText.GetLineTexts(ChangeFlags.Removed).ToArray();
        var lb = NewText.GetLineTexts(ChangeFlags.Removed).ToArray();
        // Turning CRLF into LF lets lines that differ only in that ending compare equal below, so
        // they produce no ChangeBlock.
        if (HasOption(AccessMask.Read))
        {
            TrimNewLines(la);
            TrimNewLines(lb);
        }

        int ai = 0, bi = 0;
        // Lines before each hunk were matched by the line diff; they are walked in pairs, and only
        // pairs whose raw text still differs (whitespace or endings hidden by NormalizeLine) get a
        // ChangeBlock.
        foreach (var diff in DiffUtils.FilterRecords(compareLines, OldText.LineCount, i => !DataExtensions.IsNonTrivial(la[i])))
        {
            while (ai < diff.StartA)
            {
                if (la[ai] != lb[bi])
                    list.Add(DoLineEdits(ai, bi, la[ai], lb[bi]));
                ai++;
                bi++;
            }
            // After stepping both sides together up to the hunk's old start, the new index must
            // land exactly on the hunk's new start; otherwise the hunks do not fit the two texts.
            if (bi != diff.StartB)
                throw new Exception("Found corrupt diff records");

            // A one-line-for-one-line replacement is diffed directly as a single line pair.
            if (trivialLines && diff.CountB == 1 && diff.CountA == 1)
            {
                var single = DoLineEdits(diff.StartA, diff.StartB, la[diff.StartA], lb[diff.StartB]);
                list.Add(single);
            }
            else if (trivialLines && diff.CountB > 0 && diff.CountA > 0)
            {
                // Each token carries its line index relative to the hunk start (x), which
                // GetMatches uses to index its per-line arrays.
                var tokensA = Enumerable.Range(0, diff.CountA).SelectMany(x => DiffUtils.Tokenize(la[diff.StartA + x], x, false)).ToArray();
                var tokensB = Enumerable.Range(0, diff.CountB).SelectMany(x => DiffUtils.Tokenize(lb[diff.StartB + x], x, false)).ToArray();
                var subDiff = SequenceDiff.Compute(tokensA.Select(x => x.Text).ToArray(),
                    tokensB.Select(x => x.Text).ToArray(), StringComparer.Ordinal);

                // For each new line in the hunk, the relative index of the old line it shares the
                // most matched tokens with.
                var matches = GetMatches(subDiff, diff.CountA, diff.CountB, tokensA, tokensB);

                foreach (var edit in HunkMatcher.ReconstructEdits(diff, matches))
                {
                    if (edit.IsMatch)
                    {
                        // IndexA and IndexB are used below as single absolute line indexes, so a
                        // matched edit over several lines cannot be handled.
                        if (edit.Count != 1)
                            throw new Exception("Matched items should be reported one-by-one");
                        var singleEdit = DoLineEdits(edit.IndexA, edit.IndexB, la[edit.IndexA], lb[edit.IndexB]);
                        list.Add(singleEdit);
                    }
                    else
                        PostProcessAddRange(list, edit.ToHunk());
                }
            }
            else
                list.Add(new UnchangedBlock(this, diff));
            // Resumes pairing right after the hunk on both sides.
            ai = diff.EndA;
            bi = diff.EndB;
        }

        // Lines after the last hunk are paired the same way as lines between hunks.
        while (ai < la.Length)
        {
            if (la[ai] != lb[bi])
                list.Add(DoLineEdits(ai, bi, la[ai], lb[bi]));
            ai++;
            bi++;
        }

        Blocks = list.ToArray();
    }

    /// <summary>
    /// Adds an unmatched range as an UnchangedBlock, folding it into the previous block when that
    /// is a pure insertion at the same old position whose new range ends where this hunk's new
    /// range starts. Only CountA is copied in, so the merged block keeps its own new range: a
    /// previous A[5,5) B[5,7) and a deletion A[5,8) B[7,7) become A[5,8) B[5,7).
    /// </summary>
    private void PostProcessAddRange(List<DiffBlock> list, SequenceDiff.DiffHunk hunk)
    {
        var last = list.LastOrDefault() as UnchangedBlock;
        if (last != null && last.Block.CountA == 0 && last.Block.StartA == hunk.StartA && last.Block.EndB == hunk.StartB)
        {
            last.Block.CountA = hunk.CountA;
            return;
        }
        list.Add(new UnchangedBlock(this, hunk));
    }

    /// <summary>
    /// Rewrites a trailing CRLF as LF in place, e.g. "x\r\n" becomes "x\n"; other lines, and lines
    /// shorter than two characters, stay as they are.
    /// </summary>
    private void TrimNewLines(string[] matrix)
    {
        for (int i = 0; i < matrix.Length; i++)
        {
            var length = matrix[i].Length;
            if (length > 1 && matrix[i][length - 2] == '\r' && matrix[i][length - 1] == '\n')
                matrix[i] = matrix[i].Substring(0, length - 2) + "\n";
        }
    }

    private int[] GetMatches(IEnumerable<SequenceDiff.DiffHunk> diff, int countA, int countB, DiffUtils.TextSegment[] a, DiffUtils.TextSegment[] b)
    {
        int[] ret = new int[countB];
        int lastB = -1;
        var histA = new int[countA];

        foreach (var match in DiffUtils.ToAlignedPairs(diff, a.Length, b.Length))
        {
            if (match.IsMatch)
            {
                // Relies on matched pairs arriving in increasing new-line order, so each new
                // line's tokens come together.
                if (b[match.NewIndex].LineNumber > lastB)
                {
                    int bestMatch = 0;
                    for (int k = 0; k < histA.Length; k++)
                    {
                        if (histA[k] > histA[bestMatch])
                            bestMatch = k;
                    }
                    Array.Clear(histA, 0, histA.Length);
                    if (lastB >= 0)
                        ret[lastB] = bestMatch;

                    lastB = b[match.NewIndex].LineNumber;
                }
                histA[a[match.OldIndex].LineNumber]++;
            }
        }
        // Finalizes the last new line seen, which the loop never closes.
        if (lastB >= 0)
        {
            int bestMatch = 0;
            for (int i = 0; i < histA.Length; i++)
                if (histA[i] > histA[bestMatch])
                    bestMatch = i;
            ret[lastB] = bestMatch;
        }
        return ret;
    }

    /// <summary>
    /// Within a ChangeBlock the line-ending item, which lies after the line's content, is added
    /// before the reversed intra-line edits, so the whole list runs from later positions to earlier
    /// ones.
    /// </summary>
    public TextEdit2[] BuildRenderItems()
    {
        var list = new List<TextEdit2>();
        bool ignoreWhitespace = HasOption(AccessMask.Read);
        foreach (var block in Blocks.Reverse())
        {
            if (block is UnchangedBlock unchanged)
                list.Add(unchanged.ToRenderItem(ignoreWhitespace));
            else if (block is ChangeBlock change)
            {
                if (change.TryGetRenderItem(out var item))
                    list.Add(item);
                foreach (var edit in Enumerable.Reverse(change.Edits))
                    list.Add(edit.ToRenderItem(ignoreWhitespace));
            }
        }
        return list.ToArray();
    }

    public bool IsSpanInText(TextRange2 range, bool useNewText)
    {
        var document = useNewText ? NewText : OldText;
        return document.HasNonWhitespace(document.GetRange(range.Start.Line, range.Start.CharOffset, range.End.Line, range.End.CharOffset));
    }

    /// <summary>
    /// UnchangedBlocks are yielded whole and ChangeBlocks are flattened to their edits; with
    /// ignoreBlankLines, edits for which TryGetBlankPair succeeds are skipped.
    /// </summary>
    public IEnumerable<IPanelState> EnumerateEdits(bool ignoreBlankLines)
    {
        foreach (var block in Blocks)
        {
            if (block is UnchangedBlock unchanged)
                yield return unchanged;
            else if (block is ChangeBlock change)
            {
                foreach (var edit in change.Edits)
                {
                    if (ignoreBlankLines && edit.TryGetBlankPair(out _))
                        continue;
                    yield return edit;
                }
            }
        }
    }

    /// <summary>
    /// ClearCache in each subclass sets that block's Cache property to null.
    /// </summary>
    public abstract class DiffBlock
    {
        public abstract void ClearCache();
    }

    public class UnchangedBlock : DiffBlock, IPanelState
    {
        private readonly TextDiff owner;
        /// <summary>
        /// Public and mutable because PostProcessAddRange extends CountA of the last block in
        /// place.
        /// </summary>
        public SequenceDiff.DiffHunk Block;

        public UnchangedBlock(TextDiff owner, SequenceDiff.DiffHunk block)
        {
            this.owner = owner;
            Block = block;
        }

        public BlockCache Cache { get; set; }

        public TextRange2 Right
        {
            get
            {
                var start = new SourceCoordinates(Block.StartB, 0);
                var end = new SourceCoordinates(Block.EndB, 0);
                if (Block.EndB >= owner.NewText.LineCount)
                    end = new SourceCoordinates(owner.NewText.LineCount - 1, owner.NewText.Lines.Last().Length);
                return new TextRange2(start, end);
            }
        }

        /// <summary>
        /// Same as Right, for the old document.
        /// </summary>
        public TextRange2 Left
        {
            get
            {
                var start = new SourceCoordinates(Block.StartA, 0);
                var end = new SourceCoordinates(Block.EndA, 0);
                if (Block.EndA >= owner.OldText.LineCount)
                    end = new SourceCoordinates(owner.OldText.LineCount - 1, owner.OldText.Lines.Last().Length);
                return new TextRange2(start, end);
            }
        }

        /// <summary>
        /// Old and new roles are swapped, so the edit turns the block's new-side lines back into
        /// the old ones.
        /// </summary>
        public TextEdit2 Capture()
        {
            var swapped = new SequenceDiff.DiffHunk
            {
                StartA = Block.StartB,
                StartB = Block.StartA,
                CountA = Block.CountB,
                CountB = Block.CountA
            };
            return DiffUtils.BuildEdit(swapped, owner.NewText, owner.OldText, false);
        }

        public Justification Size { get; set; }
        public IPresenterHost Controller { get; set; }

        public override void ClearCache()
        {
            Cache = null;
        }

        public override string ToString()
        {
            return Block.ToString();
        }

        public TextEdit2 ToRenderItem(bool ignoreWhitespace)
        {
            return DiffUtils.BuildEdit(Block, owner.OldText, owner.NewText, ignoreWhitespace);
        }
    }

    /// <summary>
    /// Intra-line changes for one old line paired with one new line; each hunk holds character
    /// offsets into the stripped line texts.
    /// </summary>
    public class ChangeBlock : DiffBlock
    {
        public readonly int OldLine;
        public readonly int NewLine;
        private readonly string oldText;
        private readonly string newText;
        public readonly DiffEdit[] Edits;
        private readonly string oldLineEnding;
        private readonly string newLineEnding;

        public IPageLoader Cache { get; set; }

        public ChangeBlock(int oldLine, int newLine, string oldText, string newText, SequenceDiff.DiffHunk[] edits, string oldLineEnding, string newLineEnding)
        {
            OldLine = oldLine;
            NewLine = newLine;
            this.oldText = oldText;
            this.newText = newText;
            // Each hunk is wrapped in a DiffEdit that points back to this block for line numbers
            // and texts.
            Edits = DataExtensions.ArraySelect(edits, Convert);
            this.oldLineEnding = oldLineEnding;
            this.newLineEnding = newLineEnding;
        }

        public override void ClearCache()
        {
            Cache = null;
        }

        /// <summary>
        /// Reports a line-ending change only when both lines had an ending and they differ, e.g.
        /// "\r\n" vs "\n"; the item replaces everything from the end of the old line's content to
        /// the start of the next line with the new ending.
        /// </summary>
        public bool TryGetRenderItem(out TextEdit2 item)
        {
            item = null;
            if (oldLineEnding == newLineEnding)
                return false;
            if (string.IsNullOrEmpty(oldLineEnding) || string.IsNullOrEmpty(newLineEnding))
                return false;
            item = new TextEdit2(new TextRange2(new SourceCoordinates(OldLine, oldText.Length), new SourceCoordinates(OldLine + 1, 0)), newLineEnding, ComparisonKind.Greater);
            return true;
        }

        public override string ToString()
        {
            return $"@(A={OldLine},B={NewLine}): {Edits.Length} edits";
        }

        private DiffEdit Convert(SequenceDiff.DiffHunk arg)
        {
            return new DiffEdit(this, arg);
        }

        public class DiffEdit : IPanelState
        {
            public readonly ChangeBlock Parent;
            public readonly SequenceDiff.DiffHunk Range;

            public DiffEdit(ChangeBlock parent, SequenceDiff.DiffHunk range)
            {
                Parent = parent;
                Range = range;
            }

            public override string ToString()
            {
                return Range.ToString();
            }

            /// <summary>
            /// Replaces the old-side columns with the matching slice of the new line; when CountB
            /// is 0 the slice is empty and the edit is a deletion.
            /// </summary>
            public TextEdit2 ToRenderItem(bool ignoreWhitespace)
            {
                return new TextEdit2(Left,
                    Range.CountB == 0 ? "" : Parent.newText.Substring(Range.StartB, Range.CountB),
                    ignoreWhitespace ? ComparisonKind.Equal : ComparisonKind.Greater);
            }

            public TextRange2 Left => new TextRange2(new SourceCoordinates(Parent.OldLine, Range.StartA),
                new SourceCoordinates(Parent.OldLine, Range.StartA + Range.CountA));

            public TextRange2 Right => new TextRange2(new SourceCoordinates(Parent.NewLine, Range.StartB),
                new SourceCoordinates(Parent.NewLine, Range.StartB + Range.CountB));

            public Justification Size { get; set; }
            public IPresenterHost Controller { get; set; }

            /// <summary>
            /// Reverse of ToRenderItem: replaces the new-side columns with the old slice.
            /// </summary>
            public TextEdit2 Capture()
            {
                return new TextEdit2(Right, Range.CountA == 0 ? "" : Parent.oldText.Substring(Range.StartA, Range.CountA), ComparisonKind.Greater);
            }

            /// <summary>
            /// True only when both lines are whitespace-only from column 0 up to this edit's end; a
            /// null prefix from SafeSubstring fails, because null?.Trim() is null, not "".
            /// </summary>
            public bool TryGetBlankPair(out WhitespaceLinePair pair)
            {
                var lineA = StringTools.SafeSubstring(Parent.oldText, 0, Range.EndA);
                var lineB = StringTools.SafeSubstring(Parent.newText, 0, Range.EndB);
                pair = default(WhitespaceLinePair);
                if (lineA?.Trim() != "")
                    return false;
                if (lineB?.Trim() != "")
                    return false;
                pair = new WhitespaceLinePair(lineA, lineB);
                return true;
            }
        }
    }

    public struct WhitespaceLinePair
    {
        public readonly string Left;
        public readonly string Right;

        public bool HasBothSides => Left != null && Right != null;

        public WhitespaceLinePair(string left, string right)
        {
            Left = left;
            Right = right;
        }
    }

    public struct SourceInput
    {
        public readonly LineDocument OldText;
        public readonly LineDocument NewText;
        public readonly IEnumerable<SequenceDiff.DiffHunk> Lines;

        public SourceInput(string oldPath, string newPath)
        {
            OldText = LoadText(oldPath);
            NewText = LoadText(newPath);
            // Line hunks are computed on whitespace-free lines (NormalizeLine) with ordinal
            // comparison.
            Lines = SequenceDiff.Compute(OldText.GetLineTexts(ChangeFlags.None).Select(NormalizeLine).ToArray(), NewText.GetLineTexts(ChangeFlags.None).Select(NormalizeLine).ToArray(), StringComparer.Ordinal);
        }

        public SourceInput(LineDocument oldText, LineDocument newText, IEnumerable<SequenceDiff.DiffHunk> lines)
        {
            OldText = oldText;
            NewText = newText;
            Lines = lines;
        }
    }
}
