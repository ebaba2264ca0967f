/*
 * Draws one pre-shaped glyph run in the highlight brush and maps between pixel x positions and
 * character indices using the per-character widths.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

public class TextRunElement : LayoutElement, IScaleConverter, IElementLayout
{ 
	private readonly Brush _TextHighlightBrush;
	private readonly GlyphRun _Highlights;
	private readonly double[] _Measurements;
	private readonly Size _Size;
	public readonly string Text;

	public int Precision => _Measurements.Length;

	public Size ElementSize => _Size;

	public override string ToString()
	{
		return Text;
	}

	public TextRunElement(GlyphRun highlights, double[] measurements, Brush TextHighlightBrush, int lineHeight, IControlsLayer layerToClean, string source) : base(layerToClean)
	{
		_TextHighlightBrush = TextHighlightBrush;
		Text = source;
		_Measurements = measurements;
		_Highlights = highlights;
		_Size = new Size(_Measurements.Sum(), lineHeight);
	}

	public override void Render(DrawingContext context)
	{
		context.DrawGlyphRun(_TextHighlightBrush, _Highlights);
	}

	public override Size Measure(Size measureSpec)
	{
		return ElementSize;
	}

	/// <summary>
	/// Returns the first index whose character midpoint is at or past x, or the character count
	/// when x lies beyond them all. Widths 6, 8, 6 give index 1 for x 9 and index 2 for x 11.
	/// </summary>
	public int ToUnscaled(double x)
	{
		double total = 0;
		for (int i = 0; i < _Measurements.Length; i++)
		{
			if (total + _Measurements[i]/2 >= x)
				return i;
			total += _Measurements[i];
		}
		return _Measurements.Length;
	}

	/// <summary>
	/// Sums the widths of the first offset characters. An offset past the end gives the full width,
	/// and a negative one gives 0.
	/// </summary>
	public double ToScaled(int offset)
	{
		return _Measurements.Take(offset).Sum();
	}

	Vector IElementLayout.Offset => Offset;
}
