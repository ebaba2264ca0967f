/*
 * Orders strings so that runs of digits compare by numeric value and other runs compare as
 * invariant-culture text, which puts "file9" before "file10". Both strings are split into
 * alternating digit and non-digit runs, and the runs are compared pairwise from the left. The
 * static Compare does the work, and the IComparer form passes on the case flag chosen at
 * construction.
 */
using System;
using System.Collections.Generic;

public class NaturalStringComparer : IComparer<string>
{
	private readonly bool _IgnoreCase;

	public NaturalStringComparer(bool ignoreCase = false)
	{
		_IgnoreCase = ignoreCase;
	}

	int IComparer<string>.Compare(string x, string y)
	{
		return Compare(x, y, _IgnoreCase);
	}

	/// <summary>
	/// Cuts str at its first '-' and returns the part from the dash on, so "v1-beta" becomes "v1"
	/// and "-beta" is returned. With no dash it returns null and leaves str unchanged.
	/// </summary>
	static string ExtractSuffix(ref string str)
	{
		int i = str.IndexOf('-');
		if (i != -1)
		{
			string s = str.Substring(i);
			str = str.Substring(0, i);
			return s;
		}
		return null;
	}

	/// <summary>
	/// Splits into maximal runs of digit or non-digit characters, ending a run whenever the
	/// character kind flips: "ab12c" gives "ab", "12" and "c".
	/// </summary>
	private static string[] SplitIntoSerializedNumbers(string str)
	{
		List<string> tokens = new List<string>();
		int start = -1;
		bool isMergingNumbers = false;
		for (int i = 0; i < str.Length; i++)
		{
			var thisCharIsDigit = char.IsNumber(str[i]);
			if ((start != -1) && (thisCharIsDigit != isMergingNumbers))
			{
				tokens.Add(str.Substring(start, i - start));
			}
			if ((start == -1) || (thisCharIsDigit != isMergingNumbers))
				start = i;

			isMergingNumbers = thisCharIsDigit;
		}
		if (start < str.Length)
			tokens.Add(str.Substring(start));
		return tokens.ToArray();
	}

	public static int Compare(string x, string y, bool ignoreCase = false)
	{
		// A null or empty x sorts before anything it does not equal; otherwise the empty one is y
		// and x sorts after it.
		if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y))
		{
			if (x == y)
				return 0;
			if (string.IsNullOrEmpty(x))
				return -1;
			return 1;
		}

		var tokens1 = SplitIntoSerializedNumbers(x);
		var tokens2 = SplitIntoSerializedNumbers(y);


		for (int i = 0; i < Math.Max(tokens1.Length, tokens2.Length); i++)
		{
			// When one list runs out first it sorts first, so "file" precedes "file2".
			if (i >= tokens1.Length)
				return -1;
			if (i >= tokens2.Length)
				return 1;

			int t1, t2;
			// A digit run too long to parse as int falls back to text comparison.
			if (int.TryParse(tokens1[i], out t1) && int.TryParse(tokens2[i], out t2))
			{
				if (t1 != t2)
					return t1 - t2;
			}
			else
			{
				int nonNumericComparison = (ignoreCase ? StringComparer.InvariantCultureIgnoreCase : StringComparer.InvariantCulture).Compare(tokens1[i], tokens2[i]);
				if (nonNumericComparison != 0)
					return nonNumericComparison;
			}
		}
		return 0;
	}
}
