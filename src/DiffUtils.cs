using System;
using System.Collections.Generic;

using ZalmeZa.Editor.Coordinates;
using DiffHunk = SequenceDiff.DiffHunk;

public static class DiffUtils
{
	public static TextEdit2 BuildEdit(DiffHunk mlr, LineDocument immutableSnapshot, LineDocument source, bool oldToNew)
	{
		var sb = new System.Text.StringBuilder();
		var eolLength = 0;

		for (int i = 0; i < mlr.CountB; ++i)
		{
			var boundaries = source.Lines[mlr.StartB + i];
			sb.Append(boundaries.GetText(source.Text, ChangeFlags.Removed));
			eolLength = boundaries.NewlineLength;
		}

		SourceCoordinates insertionPos;
		SourceCoordinates deletionPos;

		if (mlr.EndA == immutableSnapshot.LineCount)
		{
			deletionPos = new SourceCoordinates(immutableSnapshot.LineCount - 1, immutableSnapshot.Lines[immutableSnapshot.LineCount - 1].Length);
			sb.Length -= eolLength;

			if (mlr.CountB == 0)
			{
				if (mlr.StartA == 0)
					throw new Exception("Deleting the only document line is not allowed");
				insertionPos = new SourceCoordinates(mlr.StartA - 1, immutableSnapshot.Lines[mlr.StartA - 1].Length);
			}
			else if (mlr.CountA == 0)
			{
				insertionPos = deletionPos;
				var eol = mlr.StartB > 0 ? source.Lines[mlr.StartB - 1].GetNewline(source.Text) : "\n";
				sb.Insert(0, eol);
			}
			else
				insertionPos = new SourceCoordinates(mlr.StartA, 0);
		}
		else
		{
			if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
				sb.Append("\n");

			insertionPos = new SourceCoordinates(mlr.StartA, 0);
			deletionPos = new SourceCoordinates(mlr.EndA, 0);
		}

		return new TextEdit2(
			new TextRange2(insertionPos, deletionPos),
			sb.ToString(),
			oldToNew ? ComparisonKind.Old2New : ComparisonKind.New2Old);
	}

	static CharClass CharClassOf(char cr)
	{
		if (cr >= 'a' && cr <= 'z')
			return CharClass.Lower;
		else if ((cr >= 'A' && cr <= 'Z') || cr == '_')
			return CharClass.Upper;
		else if (cr >= '0' && cr <= '9')
			return CharClass.Digit;
		else if (char.IsWhiteSpace(cr))
			return CharClass.Space;
		else
			return CharClass.Other;
	}

	public static IEnumerable<DiffHunk> FilterRecords(IEnumerable<DiffHunk> mlr, int count, Func<int, bool> lc)
	{
		DiffHunk cur = default(DiffHunk);
		int ai = 0;
		foreach (var range in mlr)
		{
			int lcOnA = 0;
			int lcOnB = 0;

			if (cur.CountA > 0 || cur.CountB > 0)
				for (; ai < range.StartA; ++ai)
				{
					if (lc(ai))
						++lcOnA;
					else
						++lcOnB;
				}

			if (lcOnA > 0 && lcOnB == 0)
			{
				cur.CountB += lcOnA + range.CountB;
				cur.CountA += lcOnA + range.CountA;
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

	static public DiffHunk Rebase(DiffHunk mlr, TextSegment[] segmentsA, TextSegment[] segmentsB, int a0inB, int b0inB)
	{
		var wa = new DiffHunk()
		{
			StartA = (segmentsA.Length <= mlr.StartA) ? a0inB : segmentsA[mlr.StartA].Offset,
			StartB = (segmentsB.Length <= mlr.StartB) ? b0inB : segmentsB[mlr.StartB].Offset
		};
		wa.CountA = (mlr.CountA == 0) ? 0 : segmentsA[mlr.EndA - 1].End - wa.StartA;
		wa.CountB = (mlr.CountB == 0) ? 0 : segmentsB[mlr.EndB - 1].End - wa.StartB;
		return wa;
	}

	public static IEnumerable<DiffHunk> Coalesce(IEnumerable<DiffHunk> mlr)
	{
		DiffHunk prev = default(DiffHunk);
		foreach (var range in mlr)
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

	public static IEnumerable<AlignedPair> ToAlignedPairs(IEnumerable<DiffHunk> mlr, int aFinalLinesCount, int bFinal)
	{
		int ai = 0, bi = 0;

		foreach (var range in mlr)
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

		public TextSegment(int i, int off, int len, string txt)
		{
			this.LineNumber = i;
			this.Offset = off;
			this.Length = len;

			Text = txt.Substring(off, len);
		}

		public int End => Offset + Length;

		public override string ToString()
		{
			return string.Format("[L={0}] {1}", LineNumber, Text);
		}
	}

	public static IEnumerable<TextSegment> Tokenize(string cs, int startLine = 0, bool skipWhitespace = false)
	{
		CharClass? pos = null;
		int lineStart = 0;

		if (string.IsNullOrEmpty(cs))
			yield break;

		for (int i = 0; i < cs.Length; ++i)
		{
			var curClass = CharClassOf(cs[i]);
			if (curClass == pos && curClass != CharClass.Other && curClass != CharClass.Space)
				continue;
			if ((pos == CharClass.Upper && curClass == CharClass.Lower && lineStart == i - 1) || i <= lineStart)
			{
				pos = curClass;
				continue;
			}

			if (!skipWhitespace || pos != CharClass.Space)
				yield return new TextSegment(startLine, lineStart, i - lineStart, cs);

			lineStart = i;
			pos = curClass;
		}

		if (lineStart < cs.Length && (!skipWhitespace || !pos.HasValue || pos != CharClass.Space))
			yield return new TextSegment(startLine, lineStart, cs.Length - lineStart, cs);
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

		public MatchBlock(int startA, int startB, int len)
		{
			StartA = startA;
			StartB = startB;
			Count = len;
		}

		public void InvokeEach(MatchCallback cb)
		{
			for (int i = 0; i < Count; ++i)
				cb(StartA + i, StartB + i);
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
