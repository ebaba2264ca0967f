/*
 * Converts source spans into per-line fragments of file text and then renders or groups them for
 * display. CreateFragments splits the file on '\n' and builds one TextFragment per span through
 * CreateFragment. It drops every fragment whose Text is null, which covers both out-of-range spans
 * and lines longer than the cap. ToColoredBlocks turns one fragment into a prefix block, a
 * highlighted block and a suffix block. GroupByLine gathers fragments into one TextGroup per line,
 * with their ranges sorted by offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Text;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

//We use this extended structure internally because of two reasons:
//1. The source range might cross line boundaries and would need to be converted to a style convenient for editing
//2. We need to still be able to truncate long lines (in case of minified Javascript, for instance), but we need to know where to truncate them
public struct TextFragment
{
	/// <summary>
	/// Line is a zero-based index into the split lines. StartOffset and Length index into Text,
	/// which for a multi-line span is the joined text and not a single line.
	/// </summary>
	public int Line, StartOffset;
	public int Length;
	public string Text;	//Should be null if the line is too long

	/// <summary>
	/// Returns null instead of throwing when Text is missing or the range does not fit inside it,
	/// including when Length is negative.
	/// </summary>
	public string SpanText
	{
		get
		{
			if (Text == null || StartOffset < 0 || StartOffset >= Text.Length || StartOffset + Length > Text.Length || Length < 0)
				return null;
			return Text.Substring(StartOffset, Length);
		}
	}

	public ColoredTextBlockCollection ToColoredBlocks<T>(T highlightStyle) where T : Enum
	{
		if(Text == null)
			return ColoredTextBlockCollection.MakeSimple("<<LINE TOO LONG>>");
		try
		{
			// Substring throws when the offsets fall outside Text; the catch below then shows the
			// whole line with no highlight.
			var pfx = Text.Substring(0, StartOffset);
			var highlight = Text.Substring(StartOffset, Length);
			var suffix = Text.Substring(StartOffset + Length);
			// Tabs become single spaces. Leading spaces are dropped from the prefix, and trailing
			// whitespace is dropped from the suffix, including a '\r' left by the '\n' split. The
			// highlight itself is not trimmed.
			pfx = pfx.Replace("\t", " ").TrimStart(' ');
			highlight = highlight.Replace("\t", " ");
			suffix = suffix.Replace("\t", " ").TrimEnd();
			// Convert.ToInt32 gives the enum value's underlying integer as the style of the middle
			// block; the prefix and suffix blocks get no style argument.
			return new ColoredTextBlockCollection(typeof(T), new ColoredTextBlock[] { new ColoredTextBlock(pfx), new ColoredTextBlock(highlight, Convert.ToInt32(highlightStyle)), new ColoredTextBlock(suffix) });
		}
		catch
		{
			return ColoredTextBlockCollection.MakeSimple(Text.TrimStart().Replace('\t', ' '));
		}
	}

	public static TextGroup[] GroupByLine(DocumentPath documentPath, TextFragment[] fragments)
	{
		// All fragments with the same Line share one group, whose Text comes from the first
		// fragment in that group. Every range gets flag 0. A multi-line fragment is grouped under
		// its start line.
		return fragments.GroupBy(f => f.Line).Select(group =>
		new TextGroup(documentPath, group.Key, group.First().Text, 
			group.OrderBy(x => x.StartOffset).Select(x=>new TextGroup.CharRange(x.StartOffset, x.Length, 0)).ToArray()))
			.ToArray();
	}

	/// <summary>
	/// Returns a default fragment, whose Text is null, for any span whose lines or offsets fall
	/// outside allLines. An offset equal to the line length is accepted and marks the end of the
	/// line.
	/// </summary>
	public static TextFragment CreateFragment(string[] allLines, TextRange2 span, int lineLengthCap)
	{
		if (span.IsSingleLine)
		{
			if (span.Start.Line < 0 || span.Start.Line >= allLines.Length)
				return new TextFragment();
			if (span.Start.CharOffset < 0 || span.Start.CharOffset > allLines[span.Start.Line].Length)
				return new TextFragment();
			if (span.End.CharOffset < 0 || span.End.CharOffset > allLines[span.Start.Line].Length)
				return new TextFragment();
			if (allLines.TryGet(span.Start.Line, out var x))
			{
				// The cap only applies to single-line spans, and a cap of zero or less disables
				// it. An over-long line gets Text set to null rather than truncated, so
				// CreateFragments drops it.
				return new TextFragment()
				{
					Line = span.Start.Line,
					StartOffset = span.Start.CharOffset,
					Length = span.End.CharOffset - span.Start.CharOffset,
					Text = lineLengthCap > 0 && x.Length > lineLengthCap ? null : x
				};
			}
			return new TextFragment();
		}

		// For a multi-line span, each end is checked against its own line.
		if (span.Start.Line < 0 || span.Start.Line >= allLines.Length || span.End.Line < 0 || span.End.Line >= allLines.Length)
			return new TextFragment();
		if (span.Start.CharOffset < 0 || span.Start.CharOffset > allLines[span.Start.Line].Length)
			return new TextFragment();
		if (span.End.CharOffset < 0 || span.End.CharOffset > allLines[span.End.Line].Length)
			return new TextFragment();

		//We won't display individual lines in such case
		StringBuilder sb = new StringBuilder();
		TextFragment lane = new TextFragment()
		{
			Line = span.Start.Line,
		};
		// Joins the covered lines into one string, with "<EOL>" in place of each line break.
		// Example: lines "ab\r", "cd\r", "ef" and span (0,1)-(2,1) give "ab<EOL>cd<EOL>e", with
		// StartOffset 1 and Length 14.
		for (int line = span.Start.Line; line <= span.End.Line; line++)
		{
			if (line == span.Start.Line)
			{
				sb.Append(allLines[line].Substring(0, span.Start.CharOffset).TrimEnd('\r', '\n'));
				// StartOffset is taken after the trimmed prefix is appended, so it points at the
				// first highlighted character of the joined text.
				lane.StartOffset = sb.Length;
				sb.Append(allLines[line].Substring(span.Start.CharOffset).TrimEnd('\r', '\n'));
				sb.Append("<EOL>");
			}
			else if (line == span.End.Line)
				sb.Append(allLines[line].Substring(0, span.End.CharOffset).TrimEnd('\r', '\n'));
			else
			{
				sb.Append(allLines[line].TrimEnd('\r', '\n'));
				sb.Append("<EOL>");
			}
		}
		// The highlight runs from StartOffset to the end of the joined text, which stops at
		// span.End's offset on the last line.
		lane.Length = sb.Length - lane.StartOffset;
		lane.Text = sb.ToString();
		return lane;
	}

	public static TextFragment[] CreateFragments(string fileContents, TextRange2[] spans, int lineLengthCap)
	{
		// Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which the multi-line path
		// and ToColoredBlocks strip.
		var allLines = fileContents.Split('\n');
		List<TextFragment> rs = new List<TextFragment>();
		foreach (var span in spans.EnsureNotNull())
		{
			var sp = CreateFragment(allLines, span, lineLengthCap);
			// Null Text marks both invalid spans and over-long lines, so the result can be shorter
			// than spans.
			if (sp.Text != null)
				rs.Add(sp);
		}
		return rs.ToArray();
	}
}

/// <summary>
/// One source line of a document, plus the character ranges to mark in it, as built by GroupByLine.
/// </summary>
public struct TextGroup
{
    public readonly DocumentPath Document;
    public readonly int Line;
    public readonly string Text;
    public CharRange[] Ranges;

    public TextGroup(DocumentPath document, int line, string text, CharRange[] ranges)
    {
        Document = document;
        Line = line;
        Text = text;
        Ranges = ranges;
    }

    public override string ToString()
    {
        // Shows the range count and then the line, e.g. "[2] foo(bar)"; a null Ranges prints "[]".
        return $"[{Ranges?.Length}] {Text}";
    }

    public struct CharRange
    {
		//Offsets are relative to Text here
        public readonly int Start;
        public readonly int Length;
        /// <summary>
        /// GroupByLine sets Flags to 0.
        /// </summary>
        public readonly int Flags;
        public CharRange(int start, int length, int flags)
        {
            Start = start;
            Length = length;
            Flags = flags;
        }
    }
}
