/*
 * Value types for view geometry. ScrollOffset pairs a horizontal pixel amount with a line-based
 * vertical offset. LayerClip carries an element's arrange rectangle plus an optional clip, which
 * ApplyTo turns into element-local geometry.
 */
using System;
using System.Windows;
using System.Windows.Media;

public struct ScrollOffset
{
	public double Amount;
	public int Lines;
	public int LineHeight;

	public int RoundedAmount => (int)Math.Round(Amount);

	public double X => Amount;

	public Vector AsVector => new Vector(Amount, TotalPixels);

	/// <summary>
	/// Vertical offset in pixels; for example, 5 lines of 16 pixels give 80.
	/// </summary>
	public int TotalPixels => Lines * LineHeight;

	public ScrollOffset(double amount, int lines, int lineHeight)
	{
		Amount = amount;
		Lines = lines;
		LineHeight = lineHeight;
	}

	public ScrollOffset Shifted(int offset) => new ScrollOffset(Amount + offset, Lines, LineHeight);
}

public struct LayerClip
{
	public readonly Rect ArrangeRect;
	private Rect _Clip;
	public bool alwaysClip;

	/// <summary>
	/// A zero-width clip means no clip has been set.
	/// </summary>
	public bool HasClip => _Clip.Width > 0;

	public LayerClip(Rect arrangeRect)
	{
		ArrangeRect = arrangeRect;
		alwaysClip = false;
		_Clip = default(Rect);
	}

	public LayerClip ShrinkLeft(int amount) => new LayerClip(new Rect(ArrangeRect.Left + amount, ArrangeRect.Top, ArrangeRect.Width - amount, ArrangeRect.Height)) { _Clip = _Clip, alwaysClip = alwaysClip };

	public void ApplyTo(UIElement element, IControlsLayer layer)
	{
		var hitTester = layer as IHitTester;
		// When the layer is an IHitTester whose Hit returns true, Arrange is skipped. The clip is
		// updated either way, reusing an existing RectangleGeometry when there is one.
		if (hitTester == null || !hitTester.Hit(element, ArrangeRect))
			element.Arrange(ArrangeRect);

		var clip = ComputeClip();
		if (clip == null)
		{
			if (element.Clip != null)
				element.Clip = null;
		}
		else if (element.Clip is RectangleGeometry geometry)
			geometry.Rect = clip.Value;
		else
			element.Clip = new RectangleGeometry(clip.Value);
	}

	internal void ApplyTo(AutoRenderVisual visual, IControlsLayer layer)
	{
		visual.Offset = new Vector(ArrangeRect.Left, ArrangeRect.Top);

		var clip = ComputeClip();
		if (clip == null)
		{
			if (visual.Clip != null)
				visual.Clip = null;
		}
		else if (visual.Clip is RectangleGeometry geometry)
			geometry.Rect = clip.Value;
		else
			visual.Clip = new RectangleGeometry(clip.Value);
	}

	/// <summary>
	/// Returns null when there is no clip, or when the element lies horizontally within the clip
	/// and alwaysClip is off. Otherwise it shifts the clip into element coordinates: a clip at x 0
	/// to 100 with an 80-wide arrange rect at (50, 20) becomes a rect at (−50, −20).
	/// </summary>
	private Rect? ComputeClip()
	{
		if (_Clip.Width == 0)
			return null;
		if (ArrangeRect.Left >= _Clip.Left && ArrangeRect.Right <= _Clip.Right && !alwaysClip)
			return null;
		return UIElementExtensions.OffsetBy(_Clip, new Vector(-ArrangeRect.Left, -ArrangeRect.Top));
	}

	public void SetClip(Rect clip)
	{
		_Clip = clip;
	}
}
