/*
 * Supplies font metrics for drawing text, plus small visual building blocks. GlyphMetrics resolves
 * the owner control's font to a GlyphTypeface, builds GlyphRuns with pixel-rounded advance widths,
 * and lazily caches the widths of M and a space. AutoRenderVisual draws its content once when
 * first given a parent, NoHitTestVisual also drops out of hit testing, and PathBuilder turns point
 * lists into line-segment geometry.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;

public class GlyphMetrics
{
	private readonly double _FontSize;
	public readonly int LineHeight;
	private GlyphTypeface _CachedTypeface;
	private double? _SizeOfM;
	private double? _SizeOfSpace;
	public GlyphMetrics(PortableSimpleControl owner)
	{
		var face = new Typeface(owner.FontFamily, owner.FontStyle, owner.FontWeight, owner.FontStretch);
		// Construction fails with an exception when the font has no glyph typeface.
		if (!face.TryGetGlyphTypeface(out _CachedTypeface))
			throw new Exception("Failed to get GlyphTypeface");
		_FontSize = owner.FontSize;
		// Typeface height is in em units. Example: size 12 with height 1.2 gives 14.4, which
		// rounds to 14.
		LineHeight = (int)Math.Round(_FontSize * _CachedTypeface.Height);
	}

	public GlyphRun GetGlyphRun(string text, out double[] sizes)
	{
		ushort[] glyphIndexes = new ushort[text.Length];
		sizes = new double[text.Length];

		for (int i = 0; i < text.Length; ++i)
		{
			// Characters missing from the map keep glyph index 0 and width 0.
			if (_CachedTypeface.CharacterToGlyphMap.TryGetValue(text[i], out var glyph))
			{
				glyphIndexes[i] = glyph;
				// Advance widths are per em, so size 14 with a width of 0.6 gives 8.4, which
				// rounds to 8.
				sizes[i] = Math.Round(_CachedTypeface.AdvanceWidths[glyph] * _FontSize);
			}
		}

		var baseline = Math.Round(_CachedTypeface.Baseline * _FontSize);
		return new GlyphRun(_CachedTypeface, 0, false, _FontSize, glyphIndexes, new Point(0, baseline), sizes, null, null, null, null, null, null);
	}

	public double GlyphWidth => MWidth;
	public double VerticalEM => LineHeight;

	public double MWidth
	{
		get
		{
			if (_SizeOfM == null)
			{
				_SizeOfM = MeasureOne("M");
			}
			return _SizeOfM.Value;
		}
	}

	public double SpaceWidth
	{
		get
		{
			if (_SizeOfSpace == null)
			{
				_SizeOfSpace = MeasureOne(" ");
			}
			return _SizeOfSpace.Value;
		}
	}

	private double MeasureOne(string text)
	{
		GetGlyphRun(text, out var sizes);
		// Returns zero for an empty string or an unmapped character.
		return sizes.FirstOrDefault();
	}
}

public abstract class AutoRenderVisual : DrawingVisual
{
	private bool _Drawn;

	public abstract void Render(DrawingContext ctx);

	protected override void OnVisualParentChanged(DependencyObject oldParent)
	{
		base.OnVisualParentChanged(oldParent);
		// Content is drawn only once, and later reparenting does not redraw it, so subclass state
		// must be ready before the visual is first added.
		if (!_Drawn)
		{
			_Drawn = true;
			var ctx = RenderOpen();
			Render(ctx);
			ctx.Close();
		}
	}
}

public abstract class NoHitTestVisual : AutoRenderVisual
{
	/// <summary>
	/// Returning null from both overloads means hit tests never report this visual.
	/// </summary>
	protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters) => null;

	protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) => null;
}

public abstract class VisualChildContainer : ContainerVisual
{
	public VisualCollection VisualChildren => Children;
}

public struct BoundsRect
{
	public double Width;
	public double Height;
	public double X;
	public double Y;

	public double Right => X + Width;
	public double Bottom => Y + Height;
}

public struct ImageSize
{
	public readonly ImageSource Source;

	public int? SpecifiedSize;
	/// <summary>
	/// A specified size applies to both sides. Otherwise the source size is truncated, and the
	/// result is 0 when there is no source.
	/// </summary>
	public int Width => SpecifiedSize ?? (int)(Source?.Width ?? 0);
	public int Height => SpecifiedSize ?? (int)(Source?.Height ?? 0);

	public ImageSize(ImageSource src, int? size = null)
	{
		Source = src;
		// Null, zero and negative sizes all become null, because a lifted comparison with null is
		// false.
		SpecifiedSize = size > 0 ? size : null;
	}

	public bool HasSource => Source != null;
	public override string ToString() => Source?.ToString() ?? "(empty)";
}
public class PathBuilder
{
	public static PathFigure CreateFigure(bool closed, params Point[] points)
	{
		if (points.IsNullOrEmpty())
			return null;

		// A single point gives a figure with no segments, and closed adds the line back to the
		// start.
		LineSegment[] segments = new LineSegment[points.Length - 1];
		for (int i = 1; i < points.Length; i++)
			segments[i - 1] = new LineSegment() { Point = points[i], IsStroked = true };
		return new PathFigure() { StartPoint = points[0], Segments = new PathSegmentCollection(segments), IsClosed = closed };
	}
	public static PathGeometry CreatePathGeometry(bool closed, params Point[] points)
	{
		var figure = CreateFigure(closed, points);
		if (figure == null)
			return null;
		return new PathGeometry() { Figures = { figure } };
	}
}
