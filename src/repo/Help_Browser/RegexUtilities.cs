/*
 * Turns semicolon-separated glob patterns into anchored regular expressions. It also parses filter
 * strings that may start with '-' to mark an exclusion and may be quoted.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public static class GlobPatterns
{
	public static Regex GlobToRegex(string s, bool bCaseInsesitive = false, bool bMatchLast = false)
	{
		string specChars = "\\/[]().{}-+";
		// Backslash comes first in the list, so the backslashes added for later characters are not
		// escaped again.
		for (int i = 0; i < specChars.Length; ++i)
			s = s.Replace(specChars.Substring(i, 1), "\\" + specChars.Substring(i, 1));
		s = s.Replace("*", ".*");
		s = s.Replace("?", ".");
		var res = new StringBuilder();
		if (bMatchLast)
			res.Append("(^|.*/)(");
		else
			res.Append("^(");
		bool bFirst = true;
		foreach (string t in s.Split(';'))
		{
			if (bFirst) bFirst = false;
			else res.Append("|");
			res.Append(t);
		}
		res.Append(")$");
		if (bCaseInsesitive)
			return new Regex(res.ToString(), RegexOptions.Compiled | RegexOptions.IgnoreCase);
		return new Regex(res.ToString(), RegexOptions.Compiled);
	}


	public static GlobFilter ParseGlobFilter(string s, bool bCaseInsesitive = false)
	{
		// Empty, "-" and -"" give a filter with no pattern and IsInclude false.
		if (string.IsNullOrEmpty(s) || s == "-" || s == "-\"\"")
			return new GlobFilter(null, false);

		bool incl = true;
		if (s.StartsWith("-"))
		{
			incl = false;
			s = s.Substring(1);
		}

		// Quotes are removed after the minus sign, so -"*.log" excludes *.log.
		if (s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\""))
			s = s.Substring(1, s.Length - 2);

		return new GlobFilter(GlobToRegex(s, bCaseInsesitive), incl);
	}

}

public struct GlobFilter
{
	public readonly Regex Pattern;
	public readonly bool IsInclude;
	public bool HasPattern => Pattern != null;

	public GlobFilter(Regex rx, bool inclusive)
	{
		Pattern = rx;
		IsInclude = inclusive;
	}
}
