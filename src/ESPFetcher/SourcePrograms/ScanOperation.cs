/// <summary>
/// Holds two token arrays and a limit for subclasses, which define how an index resolves to a span
/// boundary and how ranges are dispatched to an editing session.
/// </summary>
public abstract class ScanOperation
{
	public readonly LexToken[] primary;

	public readonly LexToken[] secondary;

	public readonly int Limit;

	public ScanOperation(LexToken[] primary, LexToken[] secondary, int limit)
	{
		this.primary = primary;
		this.secondary = secondary;
		Limit = limit;
	}

	public abstract ISpanBoundary Resolve(int index, Action2 action, ISpanProvider context);

	public abstract void Dispatch(int index, IEditingSession session, params ITokenRange[] ranges);
}
