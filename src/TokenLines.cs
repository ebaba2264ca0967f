/*
 * Turns text into per-line token arrays, then into a flat stream of token records. SplitLines
 * feeds each line to the Tokenizer, and one state variable carries across lines, so comments,
 * literals and raw strings that span lines keep their kind. EnumerateTokenPositions consumes that
 * output and pairs each token with its text and the text before it.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

public static class TokenLines
{
	/// <summary>
	/// Line text keeps its '\n', but the newline chars are trimmed before tokenizing. With
	/// endOffset -1 the walk stops after the first line without a continuation. Otherwise it stops
	/// at the line holding endOffset, cut there.
	/// </summary>
	public static IEnumerable<LineTokens> SplitLines(this Tokenizer tokenizer, string text, int startOffset, int endOffset = -1)
	{
		int lineNumber = 0;
		Tokenizer.TokenKind state = Tokenizer.TokenKind.Whitespace;
		bool started = false;
		int pos = 0;

		while (pos < text.Length)
		{
			int lineEnd = text.IndexOf('\n', pos);
			if (lineEnd == -1)
				lineEnd = text.Length;
			else
				lineEnd++;

			bool reachedEnd = false;
			if (endOffset != -1 && endOffset <= lineEnd)
			{
				lineEnd = endOffset;
				reachedEnd = true;
			}

			int skip = 0;
			if (!started)
			{
				// An offset at a line's end belongs to the next line unless this line is the last
				// or is cut at endOffset. In "ab\ncd" with startOffset 3, the first line ends at 3
				// and is skipped, so tokenizing starts at 'c'.
				if (startOffset > lineEnd || (startOffset == lineEnd && !reachedEnd && lineEnd < text.Length))
				{
					pos = lineEnd;
					lineNumber++;
					continue;
				}
				skip = startOffset - pos;
				started = true;
			}

			var line = new OffsetLine(text.Substring(pos, lineEnd - pos)) { StartOffset = pos, LineNumber = lineNumber };

			Tokenizer.Token[] tokens;
			if (skip == 0)
				tokens = tokenizer.Tokenize(line.Text.TrimEnd('\r', '\n'), ref state, 0);
			else
				tokens = tokenizer.Tokenize(line.Text.Substring(skip).TrimEnd('\r', '\n'), ref state, 0);

			if (tokens == null)
				tokens = new Tokenizer.Token[0];

			if (skip != 0)
			{
				// Shift offsets from the substring back into line.Text, so all token offsets index
				// the whole line.
				for (int i = 0; i < tokens.Length; i++)
				{
					tokens[i].Start += skip;
					tokens[i].End += skip;
				}
			}

			line.HasLineContinuation = IsLineContinued(line.Text, tokens);
			yield return new LineTokens(line, tokens);

			if (reachedEnd || (endOffset == -1 && !line.HasLineContinuation))
				yield break;

			pos = lineEnd;
			lineNumber++;
		}
	}

	public static bool IsLineContinued(string text, Tokenizer.Token[] tokens)
	{
		if (tokens.Length != 0)
		{
			var last = tokens[tokens.Length - 1];
			if (last.Length == 1 && last.Start < text.Length && text[last.Start] == '\\')
				return true;

			if (last.Kind == Tokenizer.TokenKind.Comment && last.Length >= 2 && last.End <= text.Length && text[last.Start + 1] != '/')
			{
				if (text[last.End - 2] != '*' || text[last.End - 1] != '/')
					return true;
			}
		}
		return false;
	}

	public static IEnumerable<TokenPosition> EnumerateTokenPositions(this Tokenizer tokenizer, IEnumerable<LineTokens> lines, bool skipLineEnd = false, bool excludeDirectives = false)
	{
		// Re-decided only on lines that do not continue a previous one, so backslash-continued
		// lines of a directive stay directives.
		bool inDirective = false;
		bool continuesPrevious = false;

		foreach (var entry in lines)
		{
			if (!continuesPrevious)
				inDirective = entry.Tokens.Length != 0 && entry.Tokens[0].Kind == Tokenizer.TokenKind.Directive;

			if (!excludeDirectives || !inDirective)
			{
				for (int i = 0; i < entry.Tokens.Length; i++)
				{
					var token = entry.Tokens[i];
					// previousEnd comes from the preceding entry even when that entry was skipped,
					// so LeadingText stays just the gap before this token.
					if (skipLineEnd && ((entry.Line.HasLineContinuation && i == entry.Tokens.Length - 1) || token.Kind == Tokenizer.TokenKind.Comment || token.Kind == Tokenizer.TokenKind.Whitespace))
						continue;

					int previousEnd = 0;
					if (i > 0)
						previousEnd = entry.Tokens[i - 1].End;

					if (token.End > entry.Line.Text.Length)
						throw new Exception("Unexpected token location");

					yield return new TokenPosition()
					{
						Line = entry.Line,
						LeadingText = entry.Line.Text.Substring(previousEnd, token.Start - previousEnd),
						Text = entry.Line.Text.Substring(token.Start, token.Length),
						IsFirst = i == 0,
						Token = token,
						TokenIndex = i,
					};
				}
			}

			continuesPrevious = entry.Line.HasLineContinuation;
		}
	}

	public class SourceLine
	{
		public int LineNumber;
		public readonly string Text;
		public bool HasLineContinuation;

		public SourceLine(string text)
		{
			Text = text;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Offset of the line's first char in the full text, even when tokenizing began later in the
	/// line.
	/// </summary>
	public class OffsetLine : SourceLine
	{
		public int StartOffset;

		public OffsetLine(string text) : base(text)
		{
		}
	}

	public struct TokenPosition
	{
		public Tokenizer.Token Token;
		public SourceLine Line;
		public string Text;
		public string LeadingText;
		public bool IsFirst;
		public int Reserved;
		public int TokenIndex;

		public SourceCoordinates Start
		{
			get { return new SourceCoordinates(Line?.LineNumber ?? 0, Token.Start); }
		}

		public SourceCoordinates End
		{
			get { return new SourceCoordinates(Line?.LineNumber ?? 0, Token.End); }
		}

		public override string ToString()
		{
			return LeadingText + Text;
		}

		public bool HasText
		{
			get { return Text != null; }
		}
	}

	public struct LineTokens
	{
		public SourceLine Line;
		public Tokenizer.Token[] Tokens;

		public LineTokens(SourceLine line, Tokenizer.Token[] tokens)
		{
			Line = line;
			Tokens = tokens;
		}
	}
}
