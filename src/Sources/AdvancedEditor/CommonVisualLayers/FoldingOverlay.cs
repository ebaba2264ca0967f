/*
 * Draws a wavy underline beneath text, one wave per coloured segment. The element copies its
 * segment list once, reports a size that reaches to the last segment's end and spans the line
 * height plus offset, and in Render builds one open Bézier path per segment, clipped to that
 * segment's rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

public class WaveUnderlineElement : LayoutElement, ILayoutElement
{ 
	private readonly int _LineHeight;
	private readonly int _WaveLength;
	private readonly int _Amplitude;
	private readonly int _Offset;
	/// <summary>
	/// Measure takes its width from the last entry, so an empty list gives a width of zero.
	/// </summary>
	private readonly UnderlineSegment[] _Segments;
	public WaveUnderlineElement(IControlsLayer layer, int lineHeight, IEnumerable<UnderlineSegment> segments, int waveLength, int amplitude, int offset) : base(layer)
	{
		_LineHeight = lineHeight;
		_WaveLength = waveLength;
		_Amplitude = amplitude;
		_Offset = offset;
		_Segments = segments.ToArray();
		LayoutKind = Severity.Warning;
	}


	public override Size Measure(Size measureSpec)
	{
		return new Size(_Segments.LastOrDefault().End, _LineHeight + _Offset);
	}

	public override void Render(DrawingContext context)
	{
		foreach (var block in _Segments)
		{
			// Segments without a brush, or whose End is not past Start, are skipped, so no clip is
			// pushed for them.
			if (block.Brush != null && block.End > block.Start)
			{
				var pen = new Pen(block.Brush, 1d);
				try
				{
					var rc = new Rect(block.Start, 0, block.End - block.Start, _LineHeight + _Offset);
					context.PushClip(new RectangleGeometry(rc));
					var segments = new List<PathSegment>();

					double nextEdgeY = _LineHeight + _Offset;
					double yOffset = _LineHeight - _Amplitude + _Offset;
					bool goUp = false;
					double segmentSize = _WaveLength / 2;
					int curX = block.Start + _WaveLength;
					// Each Bézier covers one wavelength and alternates between the bottom edge and
					// the crest. The last one may run past block.End, and the clip cuts off the
					// overrun. With line height 16, offset 2, amplitude 3, wavelength 4 and a
					// segment from 10 to 20, the curves end at x 14 (y 15), 18 (y 18) and 22 (y
					// 15).
					while (true)
					{
						var y = goUp ? nextEdgeY : yOffset;
						segments.Add(new BezierSegment(new Point(curX - _WaveLength + segmentSize, goUp ? yOffset : nextEdgeY), new Point(curX - segmentSize, y), new Point(curX, y), true));
						if (curX > block.End)
							break;
						goUp = !goUp;
						curX += _WaveLength;
					}
					var geometry = new PathGeometry();
					geometry.Figures.Add(new PathFigure() { StartPoint = new Point(block.Start, nextEdgeY), Segments = new PathSegmentCollection(segments), IsClosed = false });
					context.DrawGeometry(null, pen, geometry);
				}
				finally
				{
					// Removes this segment's clip so the next segment is drawn without it.
					context.Pop();
				}
			}
		}
	}

	public override void ArrangeOnLayer(ILineView line, LayerClip clip)
	{
		base.ArrangeOnLayer(line, clip);
	}

	public bool SegmentsEqual(List<UnderlineSegment> segments)
	{
		// Compares the segments in order through the struct's default field-by-field equality.
		return Enumerable.SequenceEqual(_Segments, segments);
	}

	public struct UnderlineSegment
	{
		public readonly int Start;
		public readonly int End;
		public readonly Brush Brush;

		public UnderlineSegment(int start, int end, Brush brush)
		{
			Start = start;
			End = end;
			Brush = brush;
		}
	}
}
