/// <summary>
/// An outline scope tied to a document context and editor host. It always reports an active
/// outline, zero length and no flags, and holds a settable selection.
/// </summary>
public class DocumentScope : ITokenRange, IHasSelection, IHasOutline
{

	private readonly IDocumentContext context;

	private readonly IEditorHost2 host;

	private IScope selection;

	public IDocumentContext Context
	{
		get
		{
			return context;
		}
	}

	public IEditorHost2 Host
	{
		get
		{
			return host;
		}
	}

	public ActivationState Outline => ActivationState.Active;

	public int Length => 0;

	public ItemFlags Kind => ItemFlags.None;

	public IScope Selection
	{
		get
		{
			return selection;
		}
		set
		{
			selection = value;
		}
	}

	public DocumentScope(IDocumentContext context, IEditorHost2 host)
	{
		this.context = context;
		this.host = host;
	}
}
