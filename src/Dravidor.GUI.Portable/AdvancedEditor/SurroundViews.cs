/*
 * Wraps one UIElement as an editor layout element on a given controls layer. Measuring forwards to
 * the control and returns its DesiredSize, and arranging hands position and clipping to
 * LayerClip.ApplyTo for the stored layer.
 */
using System.Windows;

public class LayerElement<T> : ILayoutElement, IEditorElement where T : UIElement
{
	private T _Control;
	private readonly Severity _LayoutKind;
	private readonly IControlsLayer _Destination;

	public LayerElement(IControlsLayer destination, T control, Severity layoutKind = Severity.None)
	{
		_Destination = destination;
		_Control = control;
		_LayoutKind = layoutKind;
	}

	public UIElement Control => _Control;

	public Severity LayoutKind => _LayoutKind;

	public IControlsLayer Destination => _Destination;

	public void ArrangeOnLayer(ILineView translator, LayerClip clip)
	{
		clip.ApplyTo(_Control, Destination);
	}

	public Size Measure(Size constraintSize)
	{
		_Control.Measure(constraintSize);
		return _Control.DesiredSize;
	}

	public void OnRemovedFromEditor()
	{
	}
}
