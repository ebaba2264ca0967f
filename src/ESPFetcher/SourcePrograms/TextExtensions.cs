/// <summary>
/// Text helpers for editor hosts and sessions. GetTextInRange extracts text between two positions
/// under the host's Tag lock. GetWordRange finds the word at a position, trying the session's
/// language first and the Tokenizer second.
/// </summary>
public static class TextExtensions
{
	public static string GetTextInRange(this IEditorHost host, TextRange2 range)
	{
		lock (host.Tag)
		{
			// Reversed ranges are swapped, so start is never after end.
			if (range.Start >= range.End)
			{
				range = new TextRange2(range.End, range.Start);
			}
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			int lastIndex = host.Depth - 1;
			int lastLine = System.Math.Min(range.End.Line, lastIndex);
			// Inner lines keep their terminators and the last line is trimmed. For example, with
			// lines "ab\r\n" and "cd", the range (0,1)-(1,1) yields "b\r\n" plus "c". The loop
			// stops when an end offset is 0 or a line yields null text.
			for (int i = range.Start.Line; i <= range.End.Line; i++)
			{
				string text = host.GetEntry(i).TextWithTerminator;
				int startOffset;
				int endOffset;
				if (i == range.Start.Line)
				{
					startOffset = range.Start.CharOffset;
				}
				else
				{
					startOffset = 0;
				}
				endOffset = ((i == lastLine) ? range.End.CharOffset : int.MaxValue);
				if (endOffset == 0 || text == null)
				{
					break;
				}
				if (i == lastLine)
				{
					text = text.TrimEnd(new char[2] { '\r', '\n' });
				}
				// Offsets past the line are clamped to its length instead of failing.
				if (startOffset > text.Length)
				{
					startOffset = text.Length;
				}
				if (endOffset > text.Length)
				{
					endOffset = text.Length;
				}
				if (startOffset < 0 || startOffset > text.Length || endOffset < startOffset)
				{
					throw new System.Exception("Invalid text range: " + range);
				}
				stringBuilder.Append(text.Substring(startOffset, endOffset - startOffset));
			}
			return stringBuilder.ToString();
		}
	}

	public static TextRange2 GetWordRange(this IEditorSession session, ConnectionState state, bool skipWhitespace, ZalmeZa.Editor.Coordinates.SourceCoordinates? position = default(ZalmeZa.Editor.Coordinates.SourceCoordinates?))
	{
		ZalmeZa.Editor.Coordinates.SourceCoordinates location = position ?? session.Caret.CaretPosition;
		if (!location.Valid)
		{
			return TextRange2.Invalid;
		}
		string lineText = session.Document.GetEntry(location.Line).Text;
		if (lineText == null)
		{
			return TextRange2.Invalid;
		}
		// Only when disconnected and skipWhitespace is set does the position move left over
		// whitespace before the lookup.
		if (state == ConnectionState.Disconnected && skipWhitespace && lineText != null)
		{
			while (location.CharOffset > 0 && location.CharOffset <= lineText.Length && char.IsWhiteSpace(lineText[location.CharOffset - 1]))
			{
				location.CharOffset--;
			}
		}
		// The language's word extents are preferred; the Tokenizer is used when none exist or they
		// are invalid.
		TextRange2 wordRange = session.Language?.GetWordExtents(location, state) ?? TextRange2.Invalid;
		if (!wordRange.IsValid)
		{
			wordRange = Tokenizer.GetWordRange(lineText, location, state);
		}
		return wordRange;
	}
}
