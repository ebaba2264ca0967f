/*
 * Describes one text edit as the lines that replace a block of whole lines. The kept text before
 * the edit start (prefix) and after its end (suffix) is held as spans positioned in the document.
 * The replacement text itself is held as lines from outside the document. ToTextPieces joins these
 * into one piece per new line, which TextBuffer writes back as lines. NewEnd and NewRange give
 * where the inserted text ends.
 */
using System.Linq;

public class EditTranslation
{
	public abstract class TextSpan
	{
		public class PositionedSpan : TextSpan
		{
			public readonly ZalmeZa.Editor.Coordinates.SourceCoordinates Position;

			public readonly int Length;

			/// <summary>
			/// Takes at most maxLength characters from offset onward. For example, "abcdef" with
			/// offset 2 and maxLength 2 gives "cd", and with no maxLength gives "cdef".
			/// </summary>
			public PositionedSpan(string lineText, int line, int offset, int maxLength = int.MaxValue)
				: base(lineText.Substring(offset, System.Math.Min(lineText.Length - offset, maxLength)))
			{
				Position = new ZalmeZa.Editor.Coordinates.SourceCoordinates(line, offset);
				Length = System.Math.Min(lineText.Length - offset, maxLength);
			}

			public override string ToString()
			{
				return string.Format("'{0}' from {1}", Text, Position);
			}
		}

		public class ExternalSpan : TextSpan
		{
			public ExternalSpan(string text)
				: base(text)
			{
			}

			public override string ToString()
			{
				return "'" + Text + "' from outside the document";
			}
		}

		public readonly string Text;

		protected TextSpan(string text)
		{
			Text = text;
		}
	}

	/// <summary>
	/// One output line: an optional prefix, the inserted body and an optional suffix, plus whether
	/// the line ends with a terminator.
	/// </summary>
	public class TextPiece
	{
		public bool HasNewLine;

		public TextSpan.PositionedSpan Prefix;

		public TextSpan.ExternalSpan Body;

		public TextSpan.PositionedSpan Suffix;

		public System.Collections.Generic.IEnumerable<TextSpan> Spans
		{
			get
			{
				if (Prefix != null)
				{
					yield return Prefix;
				}
				if (Body != null)
				{
					yield return Body;
				}
				if (Suffix != null)
				{
					yield return Suffix;
				}
			}
		}

		public string Text
		{
			get
			{
				System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
				foreach (TextSpan item in Spans)
				{
					stringBuilder.Append(item.Text);
				}
				return stringBuilder.ToString();
			}
		}

		public int PrefixLength => Prefix?.Length ?? 0;

		/// <summary>
		/// Offset just past the inserted body on this line; needs Body to be set.
		/// </summary>
		public int EndOffset => PrefixLength + Body.Text.Length;

		public TextPiece(bool hasNewLine, TextSpan.PositionedSpan prefix, TextSpan.ExternalSpan body, TextSpan.PositionedSpan suffix)
		{
			HasNewLine = hasNewLine;
			Prefix = prefix;
			Suffix = suffix;
			Body = body;
		}

		public TextPiece(bool hasNewLine, TextSpan.ExternalSpan body)
			: this(hasNewLine, null, body, null)
		{
		}

		public override string ToString()
		{
			return string.Join(" ", Spans.Select((TextSpan span) => $"[{span}]").ToArray() ?? new string[0]);
		}
	}

	public struct TranslatedLine
	{
		public readonly string Text;

		public bool IsEndOfLine;

		public TranslatedLine(string text, bool isEndOfLine)
		{
			// A null line text becomes empty, so later length sums never see null.
			Text = text ?? "";
			IsEndOfLine = isEndOfLine;
		}
	}

	public readonly TextEdit2 Edit;

	public readonly string Replacement;

	public readonly int StartLine;

	public readonly int OriginalLineCount;

	private readonly TranslatedLine[] translatedLines;

	public readonly TextSpan.PositionedSpan prefix;

	public readonly TextSpan.PositionedSpan suffix;

	public Overrides Anchors;

	public int NewLineCount => translatedLines.Length;

	/// <summary>
	/// The prefix counts only when the edit produces a single line, because otherwise the last line
	/// starts fresh. For example, prefix "ab" and one line "XY" give offset 4.
	/// </summary>
	public int EndCharOffset
	{
		get
		{
			int num = 0;
			if (translatedLines.Length == 1)
			{
				num = prefix?.Length ?? 0;
			}
			return num + translatedLines.Last().Text.Length;
		}
	}

	public ZalmeZa.Editor.Coordinates.SourceCoordinates NewEnd => new ZalmeZa.Editor.Coordinates.SourceCoordinates(StartLine + NewLineCount - 1, EndCharOffset);

	public TextRange2 OldRange => Edit.Range;

	public TextRange2 NewRange => new TextRange2(Edit.Range.Start, NewEnd);

	public EditTranslation(TextEdit2 edit, string replacement, int startLine, int originalLineCount, TranslatedLine[] lines, TextSpan.PositionedSpan prefix, TextSpan.PositionedSpan suffix)
	{
		Edit = edit;
		Replacement = replacement;
		StartLine = startLine;
		OriginalLineCount = originalLineCount;
		translatedLines = lines;
		this.prefix = prefix;
		this.suffix = suffix;
		// Empty or missing lines are rejected, because ToTextPieces and EndCharOffset index the
		// first and last line.
		if (MeldeTia.Tools.DataExtensions.IsNullOrEmpty(lines))
		{
			throw new System.ArgumentException("Translated edits must have at least 1 new line");
		}
	}

	public override string ToString()
	{
		return string.Format("{0} => {1}", OldRange, NewRange);
	}

	public SpanMapping GetChange()
	{
		return new SpanMapping(Edit.Range.Start, Edit.Range.End, NewEnd);
	}

	public TextPiece[] ToTextPieces()
	{
		TextPiece[] pieces = new TextPiece[translatedLines.Length];
		for (int i = 0; i < pieces.Length; i++)
		{
			pieces[i] = new TextPiece(translatedLines[i].IsEndOfLine, new TextSpan.ExternalSpan(translatedLines[i].Text));
		}
		// With a single line, the prefix and suffix go onto the same piece, which rebuilds the
		// original line around the new text.
		pieces[0].Prefix = prefix;
		pieces[pieces.Length - 1].Suffix = suffix;
		return pieces;
	}
}
