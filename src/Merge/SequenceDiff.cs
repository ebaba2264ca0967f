using System;
using System.Collections.Generic;

// Longest-common-subsequence diff of two sequences (lines of two texts, tokens of two lines, outline node names).
public class SequenceDiff
{
	// Larger middles (after the common head and tail are cut) are split at their middle item of a and its nearest equal
	// in b, and both sides are compared apart; a middle item without an equal leaves one replaced block.
	const long MaxTableSize = 1L << 26;

	// One changed region: CountA items at StartA in A are replaced by CountB items at StartB in B.
	// The outline code knows the bounds as OldStart/OldEnd/NewStart/NewEnd.
	public struct DiffHunk
	{
		public int StartA, CountA, StartB, CountB;

		public int EndA => StartA + CountA;
		public int EndB => StartB + CountB;
		public bool IsEmpty => CountA == 0 && CountB == 0;

		public int OldStart => StartA;
		public int OldEnd => EndA;
		public int NewStart => StartB;
		public int NewEnd => EndB;

		public DiffHunk(int startA, int countA, int startB, int countB)
		{
			StartA = startA;
			CountA = countA;
			StartB = startB;
			CountB = countB;
		}

		public override string ToString()
		{
			return string.Format("A[{0}+{1}] => B[{2}+{3}]", StartA, CountA, StartB, CountB);
		}
	}

	// The changed regions, in order, that turn a into b.
	public static IEnumerable<DiffHunk> Compute<T>(T[] a, T[] b, IEqualityComparer<T> comparer)
	{
		comparer = comparer ?? EqualityComparer<T>.Default;
		int head = 0;
		// The common head and tail are trimmed first. The tail count is limited so it never
		// overlaps the head.
		while (head < a.Length && head < b.Length && comparer.Equals(a[head], b[head]))
			head++;
		int tail = 0;
		while (tail < a.Length - head && tail < b.Length - head && comparer.Equals(a[a.Length - 1 - tail], b[b.Length - 1 - tail]))
			tail++;

		int n = a.Length - head - tail, m = b.Length - head - tail;
		var result = new List<DiffHunk>();
		if (n == 0 && m == 0)
			return result;
		// Above 2^26 table cells the middle is split instead. For example, n = m = 10000 gives
		// about 10^8 cells.
		if (n > 0 && m > 0 && (long)(n + 1) * (m + 1) > MaxTableSize)
		{
			// guess is mid's proportional place in b. For example, head 0, n 10 and m 20 give mid
			// 5 and guess 10.
			int mid = head + n / 2, guess = head + (int)((long)(n / 2) * m / n);
			for (int d = 0; d < m; d++)
			{
				// Searches outward from guess, trying guess+d first and then guess-d.
				int j = guess + d;
				if (j >= head + m || !comparer.Equals(a[mid], b[j]))
					j = guess - d;
				if (j < head || !comparer.Equals(a[mid], b[j]))
					continue;
				// The left half keeps its indices. Hunks from the right half are shifted by mid+1
				// and j+1.
				result.AddRange(Compute(a[..mid], b[..j], comparer));
				foreach (var hunk in Compute(a[(mid + 1)..], b[(j + 1)..], comparer))
					result.Add(new DiffHunk(hunk.StartA + mid + 1, hunk.CountA, hunk.StartB + j + 1, hunk.CountB));
				return result;
			}
		}
		// One hunk is emitted when a side is empty or no equal of the middle item was found.
		if (n == 0 || m == 0 || (long)(n + 1) * (m + 1) > MaxTableSize)
		{
			result.Add(new DiffHunk(head, n, head, m));
			return result;
		}

		// lcs[i, j] = length of the common subsequence of a[head+i..] and b[head+j..]
		var lcs = new int[n + 1, m + 1];
		for (int i = n - 1; i >= 0; i--)
			for (int j = m - 1; j >= 0; j--)
				lcs[i, j] = comparer.Equals(a[head + i], b[head + j]) ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

		int ia = 0, ib = 0, startA = 0, startB = 0;
		while (ia < n || ib < m)
		{
			if (ia < n && ib < m && comparer.Equals(a[head + ia], b[head + ib]))
			{
				// A hunk closes at each equal pair, so hunks never contain a matching pair at
				// their edges.
				if (ia > startA || ib > startB)
					result.Add(new DiffHunk(head + startA, ia - startA, head + startB, ib - startB));
				startA = ++ia;
				startB = ++ib;
			}
			else if (ib < m && (ia == n || lcs[ia, ib + 1] >= lcs[ia + 1, ib]))
				ib++;
			else
				ia++;
		}
		if (ia > startA || ib > startB)
			result.Add(new DiffHunk(head + startA, ia - startA, head + startB, ib - startB));
		return result;
	}
}
