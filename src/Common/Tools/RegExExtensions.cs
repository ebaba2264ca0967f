/*
 * Replaces the text a regex group matched, using the group's index and length within str.
 */
using System;
using System.Text.RegularExpressions;

public static class RegexGroupExtensions
{
	public static string ReplaceGroup(this Group group, string str, string newValue)
	{
		return str.Substring(0, group.Index) + newValue + str.Substring(group.Index + group.Length);
	}
}
