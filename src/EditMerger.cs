/*
 * Holds a fixed array of line-range edits that can be reindented and then merged into one TextDiff
 * against the original text. ApplyIndentation rewrites the Lines arrays in place, so it affects
 * MergeEdits only if called first. MergeEdits sorts the edits, rejects overlaps, and replays them
 * on a working line list while tracking the net line shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;

public class EditMerger
{
	private readonly TextEdit3[] items;
	public EditMerger(IEnumerable<TextEdit3> edits)
	{
		// A null sequence throws; otherwise it is copied once, so later changes to the source do
		// not affect the merge.
		this.items = edits?.ToArray() ?? throw new ArgumentNullException(nameof(edits));
	}

	public void ApplyIndentation(EditingParameters settings)
	{
		var buffer = new List<TextEdit2>();
		foreach (var item in items)
		{
			if (item.Lines != null)
			{
				for (int i = 0; i < item.Lines.Length; i++)
				{
					if (settings.Indentation.InsertTabs)
						settings.ComputeSpacesToTabsConversion(i, item.Lines[i], buffer);
					else
						settings.ComputeTabsToSpacesConversion(i, item.Lines[i], buffer);
					if (buffer.Count > 0)
					{
						var newText = item.Lines[i];
						foreach (var conv in buffer)
							newText = newText.Substring(0, conv.Range.Start.CharOffset) + conv.NewText + newText.Substring(conv.Range.End.CharOffset);
						// item is a struct copy, but Lines is a shared array, so this write is
						// kept in items.
						item.Lines[i] = newText;
						buffer.Clear();
					}
				}
			}
		}
	}

	public TextDiff MergeEdits(string originalText, string originalPath)
	{
		var sorted = items.OrderBy(i => i.Start).ThenBy(i => i.End).ToArray();
		int lastLine = -1;
		// A single edit from TextEdit3.ForWholeDocument skips hunk building and replaces the whole
		// text.
		if (sorted.Length == 1 && sorted[0].Start == 0 && sorted[0].End == int.MaxValue)
			return new TextDiff(originalText, string.Join("\n", sorted[0].Lines), AccessMask.Read);

		var orig      = TextLine.SplitLines(originalText).ToList();
		var collector = new List<SequenceDiff.DiffHunk>();
		int delta     = 0;
		foreach (var item in sorted)
		{
			// Because the edits are sorted, an overlap shows up as a start before the previous
			// end; adjacent edits (Start equal to the previous End) are allowed.
			if (item.Start < lastLine)
				throw new Exception("Found overlapping edits to " + originalPath);
			lastLine = item.End;
			var replacement = item.Lines.ArraySelect(x => TextLine.Create(x, false));
			// Replacements get an inner diff of the old and new lines for finer hunks; pure
			// inserts and deletions become one hunk each.
			if (item.Start != item.End && item.InsertedLineCount > 0)
			{
				var oldText   = TextLine.JoinLines(orig.Slice(item.Start + delta, item.RemovedLineCount));
				var newText  = string.Join("\n", item.Lines);
				var rangeDiff = new TextDiff.SourceInput(oldText, newText);
				if (rangeDiff.OldText.LineCount != item.RemovedLineCount)
					throw new Exception("Inconsistent line counts");
				if (rangeDiff.NewText.LineCount != item.InsertedLineCount)
					throw new Exception("Inconsistent line counts");

				foreach (var operation in rangeDiff.Lines)
					collector.Add(new SequenceDiff.DiffHunk
					{
						StartA = item.Start + operation.StartA,
						StartB = item.Start + delta + operation.StartB,
						CountA = operation.CountA,
						CountB = operation.CountB
					});
			}
			else
				collector.Add(new SequenceDiff.DiffHunk
				{
					StartA = item.Start,
					StartB = item.Start + delta,
					CountA = item.RemovedLineCount,
					CountB = item.InsertedLineCount
				});
			// orig already holds earlier replacements, so positions in it are shifted by delta.
			orig.RemoveRange(item.Start + delta, item.End - item.Start);
			orig.InsertRange(item.Start + delta, replacement);
			delta += item.InsertedLineCount - item.RemovedLineCount;
		}
		return new TextDiff(TextDiff.LoadText(originalText), TextDiff.LoadText(TextLine.JoinLines(orig)), DiffUtils.Coalesce(collector), AccessMask.Read);
	}
}
