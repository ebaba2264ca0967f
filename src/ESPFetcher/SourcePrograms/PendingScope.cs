/// <summary>
/// A zero-length, flagless outline scope that carries an arbitrary payload. Its outline state and
/// host are fixed at construction, while the context, selection, order and index can be changed.
/// </summary>
public class PendingScope : ITokenRange, IHasSelection, IHasOutline
{
	public object payload;

	private readonly ActivationState outline;

	private readonly IEditorHost2 host;

	public int Order;

	public int Index;

	private IDocumentContext context;

	private IScope selection;

	public ActivationState Outline => outline;

	public IEditorHost2 Host => host;

	public IDocumentContext Context
	{
		get
		{
			return context;
		}
		set
		{
			context = value;
		}
	}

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

	public PendingScope(object payload, ActivationState outline, IEditorHost2 host)
	{
		this.payload = payload;
		this.outline = outline;
		this.host = host;
	}
}
