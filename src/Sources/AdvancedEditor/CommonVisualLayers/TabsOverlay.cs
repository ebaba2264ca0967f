/*
 * Stands for a tab as a single cell, tabLength character widths wide, with no visual of its own.
 * It records its arranged rectangle for Offset and ElementSize and converts between pixels and a
 * position of 0 or 1 within the cell.
 */
using System.Windows;

internal class CharCellElement : IAdvancedPresenter, ILayoutElement, IScaleConverter, IElementLayout
{ 
	private readonly IControlsLayer _Destination;
	private readonly int _TabLength;
	private double _CharWidth;
	private Rect _ArrangedRect;

	public AutoRenderVisual Host => null;

	public Severity LayoutKind => Severity.None;

	public IControlsLayer Destination => _Destination;

	public int Precision => _TabLength;

	public Vector Offset => new Vector(_ArrangedRect.Left, _ArrangedRect.Top);

	public Size ElementSize => _ArrangedRect.Size;

	public CharCellElement(IControlsLayer destination, int tabLength, double charWidth)
	{
		_Destination = destination;
		_CharWidth = charWidth;
		_TabLength = tabLength;
	}

	public void ArrangeOnLayer(ILineView line, LayerClip clip)
	{
		_ArrangedRect = clip.ArrangeRect;
	}

	public Size Measure(Size measureSpec)
	{
		return new Size(_CharWidth * Precision, measureSpec.Height);
	}

	/// <summary>
	/// Any positive offset maps to the full cell width, so a position can only be before or after
	/// the tab.
	/// </summary>
	public double ToScaled(int offset)
	{
		if (offset > 0)
			return _CharWidth * Precision;
		return 0;
	}

	/// <summary>
	/// Points past the cell's midpoint count as after the tab. With a character width of 7 and tab
	/// length 4 the cell is 28 wide, so x 15 gives 1 and x 14 gives 0.
	/// </summary>
	public int ToUnscaled(double x)
	{
		if (x > _CharWidth * Precision / 2)
			return 1;
		return 0;
	}
}
