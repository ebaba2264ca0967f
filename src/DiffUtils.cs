/*
 * Turns line-level diff hunks into concrete text edits, merged or re-indexed hunk lists, and
 * one-to-one line alignments, and splits text into character-class tokens for finer diffs. Hunk
 * sequences are expected in increasing A and B order: FilterRecords and Coalesce merge neighbours,
 * Rebase maps token indices to character offsets using Tokenize's segments, and ToAlignedPairs or
 * UnchangedRangeTracker walk the unchanged gaps between hunks. Each gap between hunks is assumed
 * to be the same length in A and in B.
 */
using System;
using System.Collections.Generic;

using ZalmeZa.Editor.Coordinates;
using DiffHunk = SequenceDiff.DiffHunk;

public static class DiffUtils
{
	/// <summary>
	/// Replaces lines StartA..EndA of immutableSnapshot with lines StartB..EndB of source.
	/// eolLength keeps only the newline length of the last copied line, so that newline can be
	/// trimmed when the edit reaches the end of the document.
	/// </summary>
	public static TextEdit2 BuildEdit(DiffHunk hunk, LineDocument immutableSnapshot, LineDocument source, bool oldToNew)
	{
		var sb = new System.Text.StringBuilder();
		var eolLength = 0;

		for (int i = 0; i < hunk.CountB; ++i)
		{
			var boundaries = source.Lines[hunk.StartB + i];
			sb.Append(boundaries.GetText(source.Text, ChangeFlags.Removed));
			eolLength = boundaries.NewlineLength;
		}

		SourceCoordinates insertionPos;
		SourceCoordinates deletionPos;

		if (hunk.EndA == immutableSnapshot.LineCount)
		{
			deletionPos = new SourceCoordinates(immutableSnapshot.LineCount - 1, immutableSnapshot.Lines[immutableSnapshot.LineCount - 1].Length);
			sb.Length -= eolLength;

			// A pure deletion at the end starts at the end of the previous line, so that line's
			// newline is removed too; with no previous line the edit would empty the document.
			if (hunk.CountB == 0)
			{
				if (hunk.StartA == 0)
					throw new Exception("Deleting the only document line is not allowed");
				insertionPos = new SourceCoordinates(hunk.StartA - 1, immutableSnapshot.Lines[hunk.StartA - 1].Length);
			}
			else if (hunk.CountA == 0)
			{
				// A pure insertion at the end is an empty range after the last character, so a
				// newline must come before the inserted lines; it copies the newline of the line
				// before StartB, or uses "\n".
				insertionPos = deletionPos;
				var eol = hunk.StartB > 0 ? source.Lines[hunk.StartB - 1].GetNewline(source.Text) : "\n";
				sb.Insert(0, eol);
			}
			else
				insertionPos = new SourceCoordinates(hunk.StartA, 0);
		}
		else
		{
			// Away from the end the range covers whole lines from (StartA,0) to (EndA,0), so the
			// replacement must end in a newline to keep the next line separate.
			if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
				sb.Append("\n");

			insertionPos = new SourceCoordinates(hunk.StartA, 0);
			deletionPos = new SourceCoordinates(hunk.EndA, 0);
		}

		return new TextEdit2(
			new TextRange2(insertionPos, deletionPos),
			sb.ToString(),
			oldToNew ? ComparisonKind.Old2New : ComparisonKind.New2Old);
	}

	static CharClass CharClassOf(char c)
	{
		// Underscore counts as Upper, so it groups with capital letters when tokenizing.
		if (c >= 'a' && c <= 'z')
			return CharClass.Lower;
		else if ((c >= 'A' && c <= 'Z') || c == '_')
			return CharClass.Upper;
		else if (c >= '0' && c <= '9')
			return CharClass.Digit;
		else if (char.IsWhiteSpace(c))
			return CharClass.Space;
		else
			return CharClass.Other;
	}

	/// <summary>
	/// Merges consecutive hunks when every A line between them passes isTrivial. Those lines are
	/// added to both counts because they are unchanged on both sides. Hunks that touch, with no
	/// gap, are still returned separately.
	/// </summary>
	public static IEnumerable<DiffHunk> FilterRecords(IEnumerable<DiffHunk> hunks, int count, Func<int, bool> isTrivial)
	{
		DiffHunk cur = default(DiffHunk);
		int ai = 0;
		foreach (var range in hunks)
		{
			int trivialCount = 0;
			int nonTrivialCount = 0;

			if (cur.CountA > 0 || cur.CountB > 0)
				for (; ai < range.StartA; ++ai)
				{
					if (isTrivial(ai))
						++trivialCount;
					else
						++nonTrivialCount;
				}

			if (trivialCount > 0 && nonTrivialCount == 0)
			{
				cur.CountB += trivialCount + range.CountB;
				cur.CountA += trivialCount + range.CountA;
				ai = range.EndA;
				continue;
			}
			else if (cur.CountA > 0 || cur.CountB > 0)
				yield return cur;

			cur = range;
			ai = range.EndA;
		}

		if (cur.CountA > 0 || cur.CountB > 0)
			yield return cur;
	}

	enum CharClass
	{
		Lower,
		Upper,
		Digit,
		Space,
		Other
	}

	/// <summary>
	/// Converts a hunk over token indices into one over character offsets, where endA or endB
	/// stands in as the start when the index is past the last segment. CountA spans from the first
	/// token's offset to the last token's End, so it includes any characters between them.
	/// </summary>
	static public DiffHunk Rebase(DiffHunk hunk, TextSegment[] segmentsA, TextSegment[] segmentsB, int endA, int endB)
	{
		var rebased = new DiffHunk()
		{
			StartA = (segmentsA.Length <= hunk.StartA) ? endA : segmentsA[hunk.StartA].Offset,
			StartB = (segmentsB.Length <= hunk.StartB) ? endB : segmentsB[hunk.StartB].Offset
		};
		rebased.CountA = (hunk.CountA == 0) ? 0 : segmentsA[hunk.EndA - 1].End - rebased.StartA;
		rebased.CountB = (hunk.CountB == 0) ? 0 : segmentsB[hunk.EndB - 1].End - rebased.StartB;
		return rebased;
	}

	/// <summary>
	/// Joins hunks that abut in both A and B; a non-abutting hunk that starts at or before the
	/// previous end in A breaks the ordering and throws.
	/// </summary>
	public static IEnumerable<DiffHunk> Coalesce(IEnumerable<DiffHunk> hunks)
	{
		DiffHunk prev = default(DiffHunk);
		foreach (var range in hunks)
			if (!prev.IsEmpty && prev.EndA == range.StartA && prev.EndB == range.StartB)
			{
				prev.CountA += range.CountA;
				prev.CountB += range.CountB;
			}
			else if (!prev.IsEmpty)
			{
				if (range.StartA <= prev.EndA)
					throw new Exception("Inconsistent diff records");

				yield return prev;
				prev = range;
			}
			else
				prev = range;

		if (!prev.IsEmpty)
			yield return prev;
	}

	/// <summary>
	/// Gaps before each hunk become matched pairs, then the deleted A lines with -1, then the
	/// inserted B lines with -1. The trailing matches stop at aFinalLinesCount.
	/// </summary>
	public static IEnumerable<AlignedPair> ToAlignedPairs(IEnumerable<DiffHunk> hunks, int aFinalLinesCount, int bFinal)
	{
		int ai = 0, bi = 0;

		foreach (var range in hunks)
		{
			while (ai < range.StartA)
				yield return new AlignedPair(ai++, bi++);

			for (int i = 0; i < range.CountA; ++i)
				yield return new AlignedPair(range.StartA + i, -1);

			for (int i = 0; i < range.CountB; ++i)
				yield return new AlignedPair(-1, range.StartB + i);

			ai = range.EndA;
			bi = range.EndB;
		}

		while (ai < aFinalLinesCount)
			yield return new AlignedPair(ai++, bi++);
	}

	public struct TextSegment
	{
		public readonly int LineNumber;
		public readonly int Offset;
		public readonly int Length;
		public readonly string Text;

		public TextSegment(int lineNumber, int offset, int length, string text)
		{
			this.LineNumber = lineNumber;
			this.Offset = offset;
			this.Length = length;

			// Text is copied out here, so offset and length must lie within text.
			Text = text.Substring(offset, length);
		}

		public int End => Offset + Length;

		public override string ToString()
		{
			return string.Format("[L={0}] {1}", LineNumber, Text);
		}
	}

	/// <summary>
	/// Letters, digits and Upper runs group together, while each Space or Other character is its
	/// own token. An Upper followed by Lower stays in one token only when it is the token's first
	/// character, so "FooBar" gives "Foo","Bar" and "ABc" gives "AB","c". Every segment carries
	/// startLine.
	/// </summary>
	public static IEnumerable<TextSegment> Tokenize(string text, int startLine = 0, bool skipWhitespace = false)
	{
		CharClass? prevClass = null;
		int lineStart = 0;

		if (string.IsNullOrEmpty(text))
			yield break;

		for (int i = 0; i < text.Length; ++i)
		{
			var curClass = CharClassOf(text[i]);
			if (curClass == prevClass && curClass != CharClass.Other && curClass != CharClass.Space)
				continue;
			// The i <= lineStart case only sets the class of a token's first character without
			// splitting before it.
			if ((prevClass == CharClass.Upper && curClass == CharClass.Lower && lineStart == i - 1) || i <= lineStart)
			{
				prevClass = curClass;
				continue;
			}

			if (!skipWhitespace || prevClass != CharClass.Space)
				yield return new TextSegment(startLine, lineStart, i - lineStart, text);

			lineStart = i;
			prevClass = curClass;
		}

		if (lineStart < text.Length && (!skipWhitespace || !prevClass.HasValue || prevClass != CharClass.Space))
			yield return new TextSegment(startLine, lineStart, text.Length - lineStart, text);
	}

	public struct AlignedPair
	{
		public readonly int OldIndex;
		public readonly int NewIndex;

		public AlignedPair(int oldIndex, int newIndex)
		{
			OldIndex = oldIndex;
			NewIndex = newIndex;
		}

		public override string ToString()
		{
			if (OldIndex < 0)
				return string.Format("Inserted to B@{0}", NewIndex);
			else if (OldIndex >= 0 && NewIndex < 0)
				return string.Format("Deleted from A@{0}", OldIndex);
			else if (IsMatch)
				return string.Format("{0} => {1}", OldIndex, NewIndex);
			return string.Empty;
		}

		public bool IsMatch => OldIndex >= 0 && NewIndex >= 0;
	}

	#region UnchangedRangeTracker, MatchBlock

	/// <summary>
	/// Remembers where the last hunk ended in A and B, so hunks must be passed in order.
	/// </summary>
	public struct UnchangedRangeTracker
	{
		int nextA, nextB;

		public MatchBlock TakeUnchangedBefore(DiffHunk hunk)
		{
			MatchBlock block = default(MatchBlock);

			if (nextA < hunk.StartA)
				block = new MatchBlock(nextA, nextB, hunk.StartA - nextA);

			nextA = hunk.EndA;
			nextB = hunk.EndB;

			return block;
		}

		public MatchBlock TakeChangeAt(int indexA, int indexB)
		{
			return TakeUnchangedBefore(new DiffHunk()
			{
				StartA = indexA,
				StartB = indexB,
				CountB = 1,
				CountA = 1
			});
		}

		/// <summary>
		/// Does not advance the position; it returns the trailing unchanged run up to countA.
		/// </summary>
		public MatchBlock TakeUnchangedUpTo(int countA, int countB)
		{
			if (nextA < countA)
				return new MatchBlock(nextA, nextB, countA - nextA);

			return default(MatchBlock);
		}
	}

	public struct MatchBlock
	{
		public int StartA, StartB;
		public int Count;

		public MatchBlock(int startA, int startB, int count)
		{
			StartA = startA;
			StartB = startB;
			Count = count;
		}

		/// <summary>
		/// A default block has Count 0, so nothing is invoked.
		/// </summary>
		public void InvokeEach(MatchCallback callback)
		{
			for (int i = 0; i < Count; ++i)
				callback(StartA + i, StartB + i);
		}

		public override string ToString()
		{
			if (Count != 0)
				return string.Format("@A={0}, B={1}", StartA, StartB);
			else
				return "(empty)";
		}

	}

	public delegate void MatchCallback(int indexA, int indexB);
	#endregion
}
