using System;
using System.Collections.Generic;

// Splits diff hunks into runs of matched and changed items.
public static class HunkMatcher
{
	// A run of items: matched (IsMatch, Count items from IndexA/IndexB) or changed (CountA items at IndexA replaced by CountB at IndexB).
	public struct Segment
	{
		public bool IsMatch;
		public int IndexA, IndexB;
		public int CountA, CountB;

		/// <summary>
		/// A change spans its longer side. For example, CountA 2 and CountB 5 give 5.
		/// </summary>
		public int Count => IsMatch ? CountA : Math.Max(CountA, CountB);

		public static Segment Match(int indexA, int indexB, int count) => new Segment { IsMatch = true, IndexA = indexA, IndexB = indexB, CountA = count, CountB = count };
		public static Segment Change(int indexA, int countA, int indexB, int countB) => new Segment { IndexA = indexA, IndexB = indexB, CountA = countA, CountB = countB };

		public SequenceDiff.DiffHunk ToHunk() => new SequenceDiff.DiffHunk(IndexA, CountA, IndexB, CountB);

		public override string ToString()
		{
			return IsMatch ? string.Format("match A{0}=B{1} x{2}", IndexA, IndexB, CountA) : ToHunk().ToString();
		}
	}

	// The matched runs between the hunks and the hunks themselves, in order, over sequences of countA and countB items.
	public static IEnumerable<Segment> Split(IEnumerable<SequenceDiff.DiffHunk> hunks, int countA, int countB)
	{
		int ai = 0, bi = 0;
		foreach (var hunk in hunks)
		{
			// Hunks must come in order and must not overlap. A gap before a hunk is equally long
			// on both sides, so B starts at bi.
			if (hunk.StartA > ai)
				yield return Segment.Match(ai, bi, hunk.StartA - ai);
			if (!hunk.IsEmpty)
				yield return Segment.Change(hunk.StartA, hunk.CountA, hunk.StartB, hunk.CountB);
			ai = hunk.EndA;
			bi = hunk.EndB;
		}
		// The trailing match is sized from A alone; countB is not used.
		if (countA > ai)
			yield return Segment.Match(ai, bi, countA - ai);
	}

	// Pairs items inside one hunk: matches[i] is the item of A (counted from hunk.StartA, negative = none) that item i of B
	// (counted from hunk.StartB) corresponds to. Pairs that keep the order are reported one by one as matches, the rest as changes.
	public static IEnumerable<Segment> ReconstructEdits(SequenceDiff.DiffHunk hunk, int[] matches)
	{
		int nextA = 0, pendingB = 0;
		for (int b = 0; b < hunk.CountB && b < matches.Length; b++)
		{
			int a = matches[b];
			// A pair that goes back in A, or lies past the hunk's A side, is skipped. This keeps
			// the reported matches in order on both sides.
			if (a < nextA || a >= hunk.CountA)
				continue;
			// Items passed over since the last match become one change before this match.
			if (a > nextA || b > pendingB)
				yield return Segment.Change(hunk.StartA + nextA, a - nextA, hunk.StartB + pendingB, b - pendingB);
			yield return Segment.Match(hunk.StartA + a, hunk.StartB + b, 1);
			nextA = a + 1;
			pendingB = b + 1;
		}
		// What is left on either side after the last match becomes one final change.
		if (hunk.CountA > nextA || hunk.CountB > pendingB)
			yield return Segment.Change(hunk.StartA + nextA, hunk.CountA - nextA, hunk.StartB + pendingB, hunk.CountB - pendingB);
	}
}
