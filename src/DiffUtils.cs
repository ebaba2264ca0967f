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

		for (int i = 0; i < mlr.sl5; ++i)
		{
			var boundaries = source.Lines[mlr.cq9 + i];
			sb.Append(boundaries.GetText(source.Text, ChangeFlags.Removed));
			eolLength = boundaries.NewlineLength;
		}

		SourceCoordinates insertionPos;
		SourceCoordinates deletionPos;

		if (mlr.iaa == immutableSnapshot.LineCount)
		{
			deletionPos = new SourceCoordinates(immutableSnapshot.LineCount - 1, immutableSnapshot.Lines[immutableSnapshot.LineCount - 1].Length);
			sb.Length -= eolLength;

			if (mlr.sl5 == 0)
			{
				if (mlr.v01 == 0)
					throw new Exception("Deleting the only document line is not allowed");
				insertionPos = new SourceCoordinates(mlr.v01 - 1, immutableSnapshot.Lines[mlr.v01 - 1].Length);
			}
			else if (mlr.a3c == 0)
			{
				insertionPos = deletionPos;
				var eol = mlr.cq9 > 0 ? source.Lines[mlr.cq9 - 1].GetNewline(source.Text) : "\n";
				sb.Insert(0, eol);
			}
			else
				insertionPos = new SourceCoordinates(mlr.v01, 0);
		}
		else
		{
			if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
				sb.Append("\n");

			insertionPos = new SourceCoordinates(mlr.v01, 0);
			deletionPos = new SourceCoordinates(mlr.iaa, 0);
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

			if (cur.a3c > 0 || cur.sl5 > 0)
				for (; ai < range.v01; ++ai)
				{
					if (lc(ai))
						++lcOnA;
					else
						++lcOnB;
				}

			if (lcOnA > 0 && lcOnB == 0)
			{
				cur.sl5 += lcOnA + range.sl5;
				cur.a3c += lcOnA + range.a3c;
				ai = range.iaa;
				continue;
			}
			else if (cur.a3c > 0 || cur.sl5 > 0)
				yield return cur;

			cur = range;
			ai = range.iaa;
		}

		if (cur.a3c > 0 || cur.sl5 > 0)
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
			v01 = (segmentsA.Length <= mlr.v01) ? a0inB : segmentsA[mlr.v01].Offset,
			cq9 = (segmentsB.Length <= mlr.cq9) ? b0inB : segmentsB[mlr.cq9].Offset
		};
		wa.a3c = (mlr.a3c == 0) ? 0 : segmentsA[mlr.iaa - 1].End - wa.v01;
		wa.sl5 = (mlr.sl5 == 0) ? 0 : segmentsB[mlr.gie - 1].End - wa.cq9;
		return wa;
	}

	public static IEnumerable<DiffHunk> Coalesce(IEnumerable<DiffHunk> mlr)
	{
		DiffHunk prev = default(DiffHunk);
		foreach (var range in mlr)
			if (prev.t4e && prev.iaa == range.v01 && prev.gie == range.cq9)
			{
				prev.a3c += range.a3c;
				prev.sl5 += range.sl5;
			}
			else if (prev.t4e)
			{
				if (range.v01 <= prev.iaa)
					throw new Exception("Inconsistent diff records");

				yield return prev;
				prev = range;
			}
			else
				prev = range;

		if (prev.t4e)
			yield return prev;
	}

	public static IEnumerable<AlignedPair> ToAlignedPairs(IEnumerable<DiffHunk> mlr, int aFinalLinesCount, int bFinal)
	{
		int ai = 0, bi = 0;

		foreach (var range in mlr)
		{
			while (ai < range.v01)
				yield return new AlignedPair(ai++, bi++);

			for (int i = 0; i < range.a3c; ++i)
				yield return new AlignedPair(range.v01 + i, -1);

			for (int i = 0; i < range.sl5; ++i)
				yield return new AlignedPair(-1, range.cq9 + i);

			ai = range.iaa;
			bi = range.gie;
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

			if (nextA < hunk.v01)
				block = new MatchBlock(nextA, nextB, hunk.v01 - nextA);

			nextA = hunk.iaa;
			nextB = hunk.gie;

			return block;
		}

		public MatchBlock TakeChangeAt(int indexA, int indexB)
		{
			return TakeUnchangedBefore(new DiffHunk()
			{
				v01 = indexA,
				cq9 = indexB,
				sl5 = 1,
				a3c = 1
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
