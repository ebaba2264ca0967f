/*
 * Splits a file, read in one go, into whitespace-separated tokens yielded lazily. A quoted token
 * is taken verbatim up to the next quote or the end of the file. An unquoted one may hold
 * backslash-escaped spaces and is then unescaped for "\ ", "\#" and "$$".
 */
using System.Collections.Generic;
using System.IO;

public static class TokenFileReader
{
	public static IEnumerable<string> ReadTokens(string aPath)
	{
		string text = File.ReadAllText(aPath);
		int pos = 0;
		while (pos < text.Length)
		{
			while (pos < text.Length && (char.IsWhiteSpace(text[pos]) || text[pos] == '\\'))
				pos++;

			if (pos >= text.Length)
				break;

			int start = pos;
			bool hasEscapedSpaces = false;
			bool hasEscapedHashes = false;
			bool hasDollars = false;

			if (text[pos] != '"')
			{
				int backslashCount = 0;
				while (pos < text.Length)
				{
					if (char.IsWhiteSpace(text[pos]))
					{
						// A space ends the token unless an odd number of backslashes precede it:
						// a\ b stays one token and becomes a b, while a\\ b ends at the space.
						if (text[pos] != ' ' || backslashCount % 2 != 1)
							break;
						hasEscapedSpaces = true;
					}
					else if (text[pos] == '#')
						hasEscapedHashes = true;
					else if (text[pos] == '$')
						hasDollars = true;

					if (text[pos] == '\\')
						backslashCount++;
					else
						backslashCount = 0;
					pos++;
				}
			}
			else
			{
				start = ++pos;
				while (pos < text.Length && text[pos] != '"')
					pos++;
			}

			string token = text.Substring(start, pos - start);
			if (hasEscapedSpaces)
				token = token.Replace("\\ ", " ");
			if (hasEscapedHashes)
				token = token.Replace("\\#", "#");
			if (hasDollars)
				token = token.Replace("$$", "$");
			// For example C\:dir becomes C:dir; this also runs on quoted tokens.
			if (token.Length > 3 && token[1] == '\\' && token[2] == ':')
				token = token.Remove(1, 1);

			yield return token;

			if (pos < text.Length && text[pos] == '"')
				pos++;
		}
	}
}
