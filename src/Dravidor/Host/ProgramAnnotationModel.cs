using System;

/// <summary>
/// The program's <see cref="IAnnotationModel"/>: the symbol search that feeds the symbol results window.
/// <see cref="Anchor"/> is the current go-to operation, <see cref="Focus"/> the running global operation (its
/// status, and cancelling it); <see cref="Apply"/> receives what the window exports (the whole results tree).
/// </summary>
public class ProgramAnnotationModel : IAnnotationModel
{
	IItemSource _Anchor;
	IBreakpointHost _Focus;

	public IItemSource Anchor
	{
		get => _Anchor;
		set
		{
			_Anchor = value;
			DocumentChanged?.Invoke(this, value);
		}
	}

	public IBreakpointHost Focus
	{
		get => _Focus;
		set
		{
			_Focus = value;
			SelectionChanged?.Invoke(this, value);
		}
	}

	public event PairHandler<IAnnotationModel, IItemSource> DocumentChanged;
	public event PairHandler<IAnnotationModel, IBreakpointHost> SelectionChanged;

	/// <summary>The last update applied.</summary>
	public AnnotationUpdate LastUpdate { get; private set; }

	public event EventHandler<AnnotationUpdate> Applied;

	public void Apply(AnnotationUpdate update)
	{
		LastUpdate = update;
		Applied?.Invoke(this, update);
	}
}
