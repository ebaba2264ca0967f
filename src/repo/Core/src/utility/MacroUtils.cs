/*
 * Replaces named placeholders such as {name}, ${name}, $(name) or %name% in a string. Each
 * Delimiters value builds one regex whose single capture group is the name. Substitute walks the
 * matches and copies the text between them, and it leaves a placeholder as written when no
 * replacement is produced for it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public static class Substitution
{
	public struct Delimiters
	{
		public readonly string OpenDelimiter, CloseDelimiter;
		public readonly Regex Pattern;
		public Delimiters(string exprPrefix, string exprSuffix, string allowedInsideExpression = null)
		{
			OpenDelimiter = exprPrefix;
			CloseDelimiter = exprSuffix;
			// By default a name may contain letters, digits, underscore, hyphen and dot. Percent
			// instead allows any run of characters other than '%'.
			if (allowedInsideExpression == null)
				allowedInsideExpression = @"[a-zA-Z0-9_\-\.]+";
			Pattern = new Regex(Regex.Escape(exprPrefix) + "(" + allowedInsideExpression + ")" + Regex.Escape(exprSuffix));
		}
	};
	public static readonly Delimiters  Braces = new Delimiters("{", "}");
	public static readonly Delimiters DollarBraces = new Delimiters("${", "}");
	public static readonly Delimiters DollarParens = new Delimiters("$(", ")");

	public static readonly Delimiters Percent = new Delimiters("%", "%", "[^%]+");

	public static string Substitute(string value, Delimiters syntax, Dictionary<string, string> replacements, HashSet<string> replacedExpressions = null, string failSubstitution = null)
	{
		return Substitute(value, syntax, name =>
		{
			string res;
			if (replacements.TryGetValue(name, out res))
				return res;
			// A name missing from the dictionary is added to replacedExpressions, and
			// failSubstitution is returned; when that is null, the placeholder stays in the
			// output.
			if (replacedExpressions != null)
				replacedExpressions.Add(name);
			return failSubstitution;
		});
	}

	public static string Substitute(string value, Delimiters syntax, Func<string, string> replacementFactory)
	{
		// Null, empty, or text without the open delimiter comes back unchanged, without running
		// the regex.
		if (string.IsNullOrEmpty(value) || value.IndexOf(syntax.OpenDelimiter) == -1)
			return value;

		int start = 0;
		StringBuilder result = new StringBuilder();
		foreach (Match match in syntax.Pattern.Matches(value))
		{
			string name = match.Groups[1].ToString();
			string replacement = replacementFactory?.Invoke(name);
			// Example: "a ${x} b" with x mapped to "1" copies "a ", appends "1", and moves start
			// past "}". The tail " b" is then appended, giving "a 1 b".
			if (replacement != null)
			{
				int index = match.Groups[0].Index;
				result.Append(value.Substring(start, index - start));
				result.Append(replacement);
				start = index + match.Groups[0].Length;
			}
		}
		if (start < value.Length)
			result.Append(value.Substring(start));

		return result.ToString();
	}
}
