/// <summary>
/// Pairs a text range with the diff block or edit it came from; WithRange copies it onto a new
/// range and sets the subrange flag, which is otherwise null.
/// </summary>
internal struct TextEdit
{
	public readonly TextRange2 Span;
	public readonly IPanelState Patch;
	public bool? IsSubrangeMatch;

	public TextEdit(TextRange2 span, IPanelState patch)
	{
		Span = span;
		Patch = patch;
		IsSubrangeMatch = null;
	}

	public TextEdit WithRange(TextRange2 span, bool isSubrangeMatch)
	{
		return new TextEdit(span, Patch)
		{
			IsSubrangeMatch = isSubrangeMatch
		};
	}

	public override string ToString() => Span.ToString();
}
