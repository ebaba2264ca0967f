/// <summary>
/// A requested text change: a normalized range, the replacement text and a Behavior that TextBuffer
/// uses to pick line terminators. Escape renders whitespace visibly for ToString. GetResultRange
/// and WithText find where the inserted text would end by advancing the start through NewText.
/// </summary>
public class TextEdit2
{
	public TextRange2 Range;

	public string NewText;

	private TextRange2 pendingRange;

	public readonly ComparisonKind Behavior;

	public static string Escape(string text)
	{
		return text?.Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t")
			.Replace(" ", "<space>");
	}

	public TextEdit2(TextRange2 range, string newText, ComparisonKind behavior = ComparisonKind.Less)
	{
		// Invalid ranges are rejected; valid ones are stored normalized.
		if (!range.IsValid)
		{
			throw new System.Exception("Cannot request a text change without a valid range");
		}
		Range = range.Normalized();
		NewText = newText;
		Behavior = behavior;
	}

	public TextEdit2(TextRange2 range)
	{
		pendingRange = range;
	}

	public SpanMapping GetResultRange()
	{
		ZalmeZa.Editor.Coordinates.SourceCoordinates sourceCoordinates = SpanBoundaries.AdvancePosition(Range.Start, NewText);
		return new SpanMapping(Range.Start, Range.End, sourceCoordinates);
	}

	public override string ToString()
	{
		return string.Format("({0}) = '{1}'", Range, Escape(NewText));
	}

	public static TextEdit2 ForText(string text, ComparisonKind behavior)
	{
		return new TextEdit2(TextRange2.Everything, text, behavior);
	}

	/// <summary>
	/// Builds an edit over the span this edit's text would occupy once applied, replacing it with
	/// the new text.
	/// </summary>
	public TextEdit2 WithText(string text)
	{
		ZalmeZa.Editor.Coordinates.SourceCoordinates sourceCoordinates = SpanBoundaries.AdvancePosition(Range.Start, NewText);
		return new TextEdit2(new TextRange2(Range.Start, sourceCoordinates), text, ComparisonKind.Greater);
	}
}
