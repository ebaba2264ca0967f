using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// How much of a line GetText returns: None = the line alone, Removed = the line with its line break
// (the text that goes away when the whole line is removed).
[Flags]
public enum ChangeFlags
{
	None = 0,
	Removed = 1,
}

// A text split into lines, for the diff (TextDiff, DiffUtils).
public class LineDocument
{
	public readonly string Text;
	public readonly LineBoundaries[] Lines;

	public int LineCount => Lines.Length;

	LineDocument(string text)
	{
		Text = text ?? "";
		var lines = new List<LineBoundaries>();
		int start = 0;
		for (;;)
		{
			int end = Text.IndexOf('\n', start);
			if (end == -1)
				break;
			int newline = (end > start && Text[end - 1] == '\r') ? 2 : 1;
			lines.Add(new LineBoundaries(start, end + 1 - newline - start, newline));
			start = end + 1;
		}
		lines.Add(new LineBoundaries(start, Text.Length - start, 0));
		Lines = lines.ToArray();
	}

	// isText: textOrPath is the text itself; otherwise the file it names is read.
	public static LineDocument Create(string textOrPath, bool isText)
	{
		return new LineDocument(isText ? textOrPath : File.ReadAllText(textOrPath));
	}

	public IEnumerable<string> GetLineTexts(ChangeFlags flags)
	{
		return Lines.Select(l => l.GetText(Text, flags));
	}

	public string GetRange(int startLine, int startChar, int endLine, int endChar)
	{
		int start = startLine == LineCount ? Text.Length : Lines[startLine].Offset + startChar;
		int end = endLine == LineCount ? Text.Length : Lines[endLine].Offset + endChar;
		return Text.Substring(start, end - start);
	}

	public bool HasNonWhitespace(string text)
	{
		return text != null && text.Any(c => !char.IsWhiteSpace(c));
	}

	public struct LineBoundaries
	{
		public readonly int Offset;
		public readonly int Length;
		public readonly int NewlineLength;

		public LineBoundaries(int offset, int length, int newlineLength)
		{
			Offset = offset;
			Length = length;
			NewlineLength = newlineLength;
		}

		public string GetText(string text, ChangeFlags flags)
		{
			return text.Substring(Offset, (flags & ChangeFlags.Removed) != 0 ? Length + NewlineLength : Length);
		}

		public string GetNewline(string text)
		{
			return text.Substring(Offset + Length, NewlineLength);
		}

		public override string ToString()
		{
			return string.Format("@{0}+{1}", Offset, Length);
		}
	}
}
