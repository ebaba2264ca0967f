/*
 * Draws the outline of an icon that the host's command presentation supplies for some content,
 * sized to the line height. The reported size is the icon's drawing width plus the left and right
 * padding, by the line height.
 */
using System.Windows;
using System.Windows.Media;

public class PathElement : LayoutElement, IElementLayout
{
	private readonly int _LineHeight;
	private readonly Brush _BorderBrush;
	private readonly int _PaddingLeft;
	private readonly GeometryIcon _BorderGraphics;
	private readonly Size _Size;

	public PathElement(IControlsLayer layerToClean, int lineHeight, Brush borderBrush,
							 AppHost host, object content, int paddingLeft, int paddingRight) : base(layerToClean)
	{
		_LineHeight = lineHeight;
		_BorderBrush = borderBrush;
		_PaddingLeft = paddingLeft;
		_BorderGraphics = host.Commands.GetPresentation(content, new CounterBlock() { Count = lineHeight });
		_Size = new Size(_BorderGraphics.DrawingSize.Width + paddingLeft + paddingRight, _LineHeight);
	}

	public Size ElementSize => _Size;

	public override Size Measure(Size measureSpec)
	{
		return ElementSize;
	}

	public override void Render(DrawingContext context)
	{
		// Only the stroke is drawn, using the icon's line join; nothing is drawn when the
		// presentation has no geometry.
		if (_BorderGraphics.Geometry != null)
		{
			context.DrawGeometry(null, new Pen(_BorderBrush, 1d) { LineJoin = _BorderGraphics.Join }, _BorderGraphics.Geometry);
		}
	}

	/// <summary>
	/// Exposes the inherited Offset through the explicit interface member.
	/// </summary>
	Vector IElementLayout.Offset => Offset;
}
