/*
 * Builds the selection highlight for each laid-out editor line. SelectionLayoutProvider starts a
 * pass session only for a valid selection. The session normalizes the range once and hands each
 * line to a HighlightCalculator, which keeps state across calls to tell whether a line lies
 * before, inside or after the selection. A line on one sub-line gets a FilledRectElement, and a
 * wrapped line gets a MultiLineHighlight with one span per sub-line; an existing element is handed
 * back unchanged when its geometry matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

public class SelectionLayoutProvider : ILayoutProvider2
{
	public ILayoutPassSession BeginLayoutPass(IEditorContext editor)
	{
		// An invalid selection yields no session, so that pass produces no highlight elements.
		if (editor.SelectionRange.IsValid)
			return new SelectionHighlightPass(editor.SelectionRange, editor.Theme, editor.AutoScrollDelta, editor.View);
		else
			return null;
	}

	class SelectionHighlightPass : ILayoutPassSession, IDisposable
	{ 
		private EditRange _SelectionRange;
		public ReadyState Pass => ReadyState.Ready;
		private readonly ILayoutEngine _View;
		private readonly AdvancedEditorTheme _Theme;
		private readonly int _AutoScrollDelta;
		private readonly HighlightCalculator _LineSelectionBuilder;
		private HighlightCalculator _InfiniteWidthLineSelectionBuilder;

		public SelectionHighlightPass(EditRange selectionRange, AdvancedEditorTheme theme, int AutoScrollDelta, ILayoutEngine view)
		{
			_SelectionRange = selectionRange.NormalizeWith(view);
			_View = view;
			_Theme = theme;
			_AutoScrollDelta = AutoScrollDelta;
			_LineSelectionBuilder = new HighlightCalculator(this);
		}

		public ILayoutElement CreateLineRelatedElement(ILineView line, ILayoutElement existing)
		{
			// Lines in ViewMode Second get their own calculator, created the first time one is
			// needed, so their progress through the selection is tracked apart from the other
			// lines.
			if (line.ViewMode == MatchMode.Second)
				return (_InfiniteWidthLineSelectionBuilder ?? (_InfiniteWidthLineSelectionBuilder = new HighlightCalculator(this))).CalculateHighlight(line, existing);
			return _LineSelectionBuilder.CalculateHighlight(line, existing);
		}

		public void Dispose()
		{ 
		}

		private struct LineSpan
		{
			public int Line;
			public double StartX;
			public double EndX;

			public LineSpan(int line, double startX, double endX)
			{
				Line = line;
				StartX = startX;
				EndX = endX;
			}
		}

		private class MultiLineHighlight : LayoutElement, ILayoutElement
		{
			private readonly Brush _Brush;
			public readonly Rect Area;
			private readonly int _LineHeight;
			private readonly LineSpan[] _Selections;
			public LineSpan[] LineSpans => _Selections;

			public MultiLineHighlight(IControlsLayer layer, Brush brush, Rect rect, LineSpan[] selections, int LineHeight) : base(layer)
			{
				_Brush = brush;
				Area = rect;
				_Selections = selections;
				_LineHeight = LineHeight;
				LayoutKind = Severity.Warning;
			}

			public override Size Measure(Size measureSpec)
			{
				// The size reaches from the origin to the far corner of the text area.
				return new Size(Area.Right, Area.Bottom);
			}

			public override void Render(DrawingContext context)
			{
				foreach (var s in LineSpans)
				{
					context.DrawRectangle(_Brush, null, new Rect(s.StartX, s.Line * _LineHeight, Math.Max(0d, s.EndX - s.StartX), _LineHeight));
				}
			}

			public override void ArrangeOnLayer(ILineView line, LayerClip clip)
			{
				base.ArrangeOnLayer(line, clip);
			}
		}

		private class HighlightCalculator
		{
			private readonly ILayoutEngine _View;
			private readonly EditRange _SelectionRange;
			private readonly int _AutoScrollDelta;
			private readonly AdvancedEditorTheme _Theme;
			/// <summary>
			/// Moves only forward, None → Started → Finished, within a pass. Once it is Finished,
			/// every later call returns null.
			/// </summary>
			private HighlightState _State;
			private bool _FirstLine = true;

			public HighlightCalculator(SelectionHighlightPass pass)
			{
				_View = pass._View;
				_SelectionRange = pass._SelectionRange;
				_AutoScrollDelta = pass._AutoScrollDelta;
				_Theme = pass._Theme;
			}

			public ILayoutElement CalculateHighlight(ILineView line, ILayoutElement existing)
			{
				if (_State == HighlightState.Finished)
					return null;

				ScrollOffset startSubLine, endSubLine;
				// On the first line only: if the distance from the selection start is negative and
				// the distance from the end is zero or more, the pass begins inside the selection
				// and highlighting starts at once. A null distance fails both tests and leaves the
				// state at None.
				if (_FirstLine)
				{
					int? distance = PositionExtensions.DistanceBetween(_View, _SelectionRange.Start.Line, line.Line);
					if (distance < 0)
					{
						distance = PositionExtensions.DistanceBetween(_View, _SelectionRange.End.Line, line.Line);
						if (distance >= 0)
							_State = HighlightState.Started;
					}
					_FirstLine = false;
					// A negative auto-scroll delta also starts highlighting on the first line,
					// wherever it lies.
					if (_AutoScrollDelta < 0)
						_State = HighlightState.Started;
				}

				// Lines are matched to the selection's start and end lines by reference.
				if (_State == HighlightState.None && ReferenceEquals(line.Line, _SelectionRange.Start.Line))
				{
					_State = HighlightState.Started;
					// On the start line the highlight begins at the selection's anchor and offset;
					// lines after it begin at their own start.
					startSubLine = line.StructuredPositionToPixels(_SelectionRange.Start.Anchor, _SelectionRange.Start.Offset);
				}
				else if (_State == HighlightState.Started)
					startSubLine = line.StructuredPositionToPixels(null, 0);
				else
					return null;

				// The selection ends on this line only when the auto-scroll delta is not positive.
				// Otherwise the highlight runs to the line's end plus EndOfLineSelectionWidth, and
				// the state stays Started.
				if (ReferenceEquals(line.Line, _SelectionRange.End.Line) && _AutoScrollDelta <= 0)
				{
					endSubLine = line.StructuredPositionToPixels(_SelectionRange.End.Anchor, _SelectionRange.End.Offset);
					_State = HighlightState.Finished;
				}
				else
					endSubLine = line.StructuredPositionToPixels(null, int.MaxValue).Shifted(_Theme.EndOfLineSelectionWidth);

				// Start and end on the same sub-line with a positive width give a single
				// rectangle. The same sub-line with no width falls through and returns null.
				if (startSubLine.Lines == endSubLine.Lines && endSubLine.Amount > startSubLine.Amount)
				{
					var inlineArea = line.InlineAreaRelativeToLine;

					Rect rect = new Rect(startSubLine.Amount, inlineArea.Top + startSubLine.TotalPixels, endSubLine.Amount - startSubLine.Amount, startSubLine.LineHeight);
					// Handing back an element whose bounds are equal keeps the existing visual
					// instead of replacing it.
					if (existing is FilledRectElement existingBrush && existingBrush.Bounds == rect)
						return existing;
					else
						return new FilledRectElement(line.SelectionHighlightLayer, _Theme.TextHighlight, rect) { LayoutKind = Severity.Warning };
				}
				else if (endSubLine.Lines > startSubLine.Lines)
				{
					SubLineList layout = line.SubLines;
					List<LineSpan> selections = new List<LineSpan>();

					var textArea = line.InlineAreaRelativeToLine;

					// The first sub-line starts at the selection start and later ones at the
					// line's start position. The last sub-line ends at the selection end and
					// earlier ones at the value GetSubLine returns.
					for (int i = startSubLine.Lines; i <= endSubLine.Lines; i++)
					{
						double startX = (i == startSubLine.Lines) ? startSubLine.Amount : line.StructuredPositionToPixels(null, 0).Amount;
						double endX = (i == endSubLine.Lines) ? (endSubLine.Amount) : (layout.GetSubLine(i));
						selections.Add(new LineSpan(i, startX, endX));
					}
					// LineSpan uses default struct equality, so reuse needs every Line, StartX and
					// EndX to match, in order.
					if (existing is MultiLineHighlight existingLayer && Enumerable.SequenceEqual(existingLayer.LineSpans, selections))
						return existing;
					else
						return new MultiLineHighlight(line.SelectionHighlightLayer, _Theme.TextHighlight, textArea, selections.ToArray(), startSubLine.LineHeight);
				}
				return null;
			}
		}

		private enum HighlightState
		{
			None = 0,
			Started = 1,
			Finished = 2
		}
	}
}

public abstract class LayoutElement : AutoRenderVisual, IAdvancedPresenter, ILayoutElement
{ 
	public abstract Size Measure(Size measureSpec);

	public bool IsMarked { get; set; }

	public AutoRenderVisual Host => this;

	public IControlsLayer Destination { get; }

	public Severity LayoutKind { get; set; }

	public LayoutElement(IControlsLayer destination)
	{
		Destination = destination;
	}

	public virtual void ArrangeOnLayer(ILineView line, LayerClip clip)
	{
		// Places this visual on its destination layer through the clip; the overrides in this
		// document call this base.
		clip.ApplyTo(Host, Destination);
	}
}

public class FilledRectElement : LayoutElement, ILayoutElement
{
	private readonly Brush _Brush;
	public readonly Rect Bounds;
	public FilledRectElement(IControlsLayer layer, Brush brush, Rect rect) : base(layer)
	{
		_Brush = brush;
		Bounds = rect;
	}

	public override Size Measure(Size measureSpec)
	{
		return new Size(Bounds.Right, Bounds.Bottom);
	}

	public override void Render(DrawingContext context)
	{
		context.DrawRectangle(_Brush, null, Bounds);
	}

	public override void ArrangeOnLayer(ILineView line, LayerClip clip)
	{
		base.ArrangeOnLayer(line, clip);
	}
}
