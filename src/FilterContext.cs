/*
 * Small value types and key handlers for completion input. WhitespaceInfo treats tab, CR and LF as
 * ignorable, except that CR and LF are not ignorable when word parsing is not continuing.
 * TabCompletionHandler inserts the active item's caption unless a subclass takes over the
 * insertion in ResolveInsertion.
 */
using ZalmeZa.Editor.Coordinates;

public struct FilterContext
{
	public string Text;
	public TextRange2 Span;
	public readonly bool IsFastPath;

	public FilterContext(string text, TextRange2 span, bool isFastPath)
	{
		Text = text;
		Span = span;
		IsFastPath = isFastPath;
	}
}

public struct WhitespaceInfo
{
	public bool Ignorable;

	public static bool IsSkippableChar(char c)
	{
		return c == '\t' || c == '\r' || c == '\n';
	}

	/// <summary>
	/// Example: '\n' with continueParsingWord false gives Ignorable false, and with true gives
	/// true. A space is never ignorable.
	/// </summary>
	public static WhitespaceInfo Create(char c, bool continueParsingWord)
	{
		bool skippable = IsSkippableChar(c);
		var info = new WhitespaceInfo();
		if (!continueParsingWord && (c == '\r' || c == '\n'))
			info.Ignorable = false;
		else
			info.Ignorable = skippable;
		return info;
	}
}

public struct SourceLocation3
{
	public readonly ICompletionPopupModel Document;
	public readonly SourceCoordinates? Position;

	public SourceLocation3(ICompletionPopupModel document, SourceCoordinates? position = null)
	{
		Document = document;
		Position = position;
	}
}

public class CompletionHandlerBase : IValidatable, IParserCheck
{
	/// <summary>
	/// Returns true for a space and null for any other character.
	/// </summary>
	public virtual bool? TryParse(string text, int position, char c)
	{
		if (c == ' ')
			return true;
		return null;
	}

	public virtual bool Validate(EditorAction action)
	{
		return false;
	}
}

public class TabCompletionHandler : CompletionHandlerBase
{
	protected virtual void ResolveInsertion(EditorAction action, IDescriptor item, ref bool handled, ref bool forwardDelimiter)
	{
	}

	public override bool Validate(EditorAction action)
	{
		// A tab delimiter marks the action active before the item is checked.
		if (action.Delimiter == '\t')
			action.IsActive = true;

		IDescriptor item = action.ActiveItem;
		if (item == null)
			return false;

		bool handled = false;
		bool forwardDelimiter = false;
		// A subclass sets handled to take over the insertion and sets forwardDelimiter to pass the
		// delimiter on as a typed character. Otherwise the caption is inserted and becomes the
		// label.
		ResolveInsertion(action, item, ref handled, ref forwardDelimiter);
		if (handled)
		{
			if (forwardDelimiter)
				action.HandleChar(action.Delimiter);
		}
		else
		{
			EditorTextExtensions.InsertCompletion(action.Document, item.Caption, false, false);
			action.Label = item.Caption;
		}
		return true;
	}
}
