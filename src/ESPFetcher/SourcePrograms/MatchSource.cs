/// <summary>
/// Base for a named group of edit translations tied to a requestor. Subclasses supply the Matches,
/// and State carries an optional edit position and span.
/// </summary>
public abstract class MatchSource
{
	public readonly IRelatedGroupRequestor Document;

	public readonly string SearchText;

	private EditState state;

	public EditState State
	{
		get
		{
			return state;
		}
		set
		{
			state = value;
		}
	}

	public abstract System.Collections.Generic.IEnumerable<EditTranslation> Matches { get; }

	public MatchSource(IRelatedGroupRequestor document, string searchText)
	{
		Document = document;
		SearchText = searchText;
	}
}
