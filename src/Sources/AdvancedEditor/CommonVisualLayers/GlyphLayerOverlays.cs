/*
 * Draws a pre-built glyph run inside a bordered box and raises Clicked when pressed. Its width is
 * the sum of the glyph measurements plus a margin and a padding on each side.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;

internal class GlyphRunControl : PortableSimpleControl
{
	private GlyphRun _GlyphRun;
	private double[] _Measurements;
	private readonly Brush _Background;
	private Brush _Foreground;
	private int _Height;
	private string _Text;
	private int _Margin;
	private int _Padding;

	public GlyphRunControl(GlyphRun glyphRun, double[] measurements, Brush background, Brush foreground, int height, string text)
	{
		_GlyphRun = glyphRun;
		_Measurements = measurements;
		_Background = background;
		_Foreground = foreground;
		_Height = height;
		_Text = text;
		_Margin = 2;
		_Padding = 2;
		Cursor = Cursors.Hand;
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		// With the fixed margin and padding of 2, a run measuring 30 wide is given a width of 38.
		return new Size(_Measurements.Sum() + 2 * (_Margin + _Padding), _Height);
	}

	protected override void OnRender(DrawingContext context)
	{
		base.OnRender(context);
		Size size = UIElementExtensions.GetRenderSize(this);
		// The border is inset by the margin on both sides. The glyphs are shifted by margin plus
		// padding, so the text starts 2 pixels inside the border.
		context.DrawRectangle(_Background, new Pen(_Foreground, 1d), new Rect(_Margin, 0, size.Width - _Margin * 2, size.Height));
		var transform = new TranslateTransform(_Margin + _Padding, 0);
		context.PushTransform(transform);
		context.DrawGlyphRun(_Foreground, _GlyphRun);
		context.Pop();
	}

	public event EventHandler Clicked;

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		// Exceptions thrown by Clicked handlers are swallowed and do not leave the mouse handler.
		try
		{
			Clicked?.Invoke(this, EventArgs.Empty);
		}
		catch
		{
		}
	}
}
