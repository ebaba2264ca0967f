/*
 * Builds per-line elements that paint coloured horizontal spans for highlighted ranges in the
 * editor. Each layout pass creates a HighlightLayoutPass. For every line it may add one span for
 * the line's first keyed item, then spans for range highlights and keyed entries of a nested
 * source, mapping edit positions to pixel X through the line view. Brushes come from the brush set
 * by kind, filtered through IsHighlightable. An existing element with identical spans and vertical
 * bounds is reused; otherwise a new one goes on the layer chosen by SelectLayer. Subclasses
 * override those two hooks and may set usesTextAreaBounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using System.Windows;
using System.Windows.Media;

public class HighlightPresenter : ILayoutProvider2
{
    readonly AdvancedEditorPresenter _owner;
    readonly EnumBrushSet<TokenKind2> _highlightBrushes;
    /// <summary>
    /// In text-area mode, folded lines are skipped, whole-line spans cover the non-whitespace text,
    /// spans draw as a centred 1-pixel line, and a stale-line brush may replace every brush.
    /// </summary>
    protected bool usesTextAreaBounds;


    public HighlightPresenter(AdvancedEditorPresenter owner, EnumBrushSet<TokenKind2> highlightBrushes)
    {
        _owner = owner;
        _highlightBrushes = highlightBrushes;
    }

    public ILayoutPassSession BeginLayoutPass(IEditorContext viewInfo)
    {
        // Each layout pass gets a fresh session bound to that pass's view and theme.
        return new HighlightLayoutPass(this, viewInfo.View, _owner, viewInfo.Theme);
    }

    protected virtual bool IsHighlightable(TokenKind2 kind)
    {
        return true;
    }

    protected virtual IControlsLayer SelectLayer(ILineView info)
    {
        return info.BelowSelectionHighlightLayer;
    }

    public class HighlightSegmentElement : LayoutElement, ILayoutElement
    {
        public readonly HighlightSpan[] Spans;
        readonly Rect _areaRelativeToLine;
        readonly bool _transparentBackground;

        public HighlightSegmentElement(IControlsLayer layer, Rect areaRelativeToLine, IEnumerable<HighlightSpan> spans, bool transparentBackground)
            : base(layer)
        {
            Spans = spans.ToArray();
            LayoutKind = Severity.Overlay;
            _areaRelativeToLine = areaRelativeToLine;
            _transparentBackground = transparentBackground;
        }


        public override System.Windows.Size Measure(System.Windows.Size maxSize)
        {
            // The width comes from the last span's EndX; with no spans the default span gives
            // width 0.
            return new Size(Spans.LastOrDefault().EndX, _areaRelativeToLine.Bottom);
        }


        public override void Render(System.Windows.Media.DrawingContext dc)
        {
            foreach (var r in Spans)
            {
                // Spans with no brush or with EndX not past StartX paint nothing.
                if (r.Fill != null && r.EndX > r.StartX)
                {
                    if (_transparentBackground)
                    {
                        // Truncates the vertical centre and adds 0.5 to land on a pixel row
                        // centre: Top 4 and Height 15 give 11.5, truncated to 11, then 11.5.
                        var y = (int) (_areaRelativeToLine.Top + _areaRelativeToLine.Height / 2) + 0.5;
                        dc.DrawLine(new Pen(r.Fill, 1), new Point(r.StartX, y), new Point(r.EndX, y));
                    }
                    else
                        dc.DrawRectangle(r.Fill, null, new Rect(r.StartX, _areaRelativeToLine.Top, r.EndX - r.StartX, _areaRelativeToLine.Height));
                }
            }
        }


        public override void ArrangeOnLayer(ILineView info, LayerClip desiredLineRect)
        {
            base.ArrangeOnLayer(info, desiredLineRect);
        }


        /// <summary>
        /// Struct equality compares each span's start, end and brush.
        /// </summary>
        public bool SpansEqual(List<HighlightSpan> results)
        {
            return Spans.SequenceEqual(results);
        }

        public bool BoundsMatch(Rect inlineAreaRelativeToLine)
        {
            // Only Top and Height are compared; horizontal changes to the area do not force a new
            // element.
            return _areaRelativeToLine.Top == inlineAreaRelativeToLine.Top && _areaRelativeToLine.Height == inlineAreaRelativeToLine.Height;
        }

        public struct HighlightSpan
        {
            public readonly int StartX, EndX;
            public readonly Brush Fill;

            public HighlightSpan(int start, int end, Brush brush)
            {
                StartX = start;
                EndX = end;
                Fill = brush;
            }

            public override string ToString()
            {
                return string.Format("{0}..{1}/{2}", StartX, EndX, Fill);
            }
        }
    }

    class HighlightLayoutPass : ILayoutPassSession, IDisposable
    {
        private readonly HighlightPresenter _owner;
        readonly ILayoutEngine _view;
        readonly Brush _staleHighlightBrush;

        public ReadyState Pass
        {
            get
            {
                return ReadyState.LineStatus;
            }
        }

        public HighlightLayoutPass(HighlightPresenter owner, ILayoutEngine view, AdvancedEditorPresenter presenter, AdvancedEditorTheme theme)
        {
            this._owner = owner;
            this._view = view;
            if (_owner.usesTextAreaBounds && presenter.Foreground is SolidColorBrush sb)
            {
                var c = sb.Color;
                // Uses the presenter's foreground colour with the theme's stale opacity as a
                // percentage: 40 gives alpha 40 * 255 / 100 = 102. It is built only in text-area
                // mode with a solid foreground.
                _staleHighlightBrush = new SolidColorBrush(Color.FromArgb((byte) (theme.StaleLineOpacity * 255 / 100), c.R, c.G, c.B));
            }

        }

        /// <summary>
        /// Yields coloured ranges from two sources. Range highlights with a missing start or end
        /// use a default EditPosition. Entries count only when their owner has a key, and run from
        /// the first item at offset 0 to the end of the second item, or offset 0 if there is none.
        /// </summary>
        IEnumerable<ColoredRange> IterateRanges(IProjectNode line, IEnumerable<IRangeHighlight> highlights, IEnumerable<IPairHolder> entries)
        {
            foreach (var h in DataExtensions.EnsureNotNull(highlights))
            {
                if (!_owner.IsHighlightable(h.Key))
                    continue;
                var brush = _owner._highlightBrushes.GetPair(h.Key).Background;
                if (brush == null)
                    continue;

                yield return new ColoredRange(brush, h.Start?.Snapshot() ?? default(EditPosition), h.End?.Snapshot() ?? default(EditPosition));
            }

            foreach (var e in DataExtensions.EnsureNotNull(entries))
            {
                var keyed = e.Owner as IHasKey;
                if (keyed == null || !_owner.IsHighlightable(keyed.Key))
                    continue;
                var brush = _owner._highlightBrushes.GetPair(keyed.Key).Background;
                if (brush == null)
                    continue;

                yield return new ColoredRange(brush, new EditPosition(line, e.First, 0), new EditPosition(line, e.Second, e.Second?.Length ?? 0));
            }
        }

        public ILayoutElement CreateLineRelatedElement(ILineView info, ILayoutElement existingItem)
        {
            // Folded lines get no element in text-area mode.
            if (_owner.usesTextAreaBounds && info.ViewMode == MatchMode.Folded)
                return null;

            // The first keyed item on the line decides whether the whole line gets a span.
            var errorRange = info.Line?.GetItems(true)?.OfType<IHasKey>()?.FirstOrDefault();

            List<HighlightSegmentElement.HighlightSpan> ranges = null;

            if (errorRange != null && _owner.IsHighlightable(errorRange.Key))
            {
                var ss = _staleHighlightBrush ?? _owner._highlightBrushes.GetPair(errorRange.Key).Background;
                if (ss != null)
                {
                    if(_owner.usesTextAreaBounds)
                    {
                        var r = info.NonWhitespaceTextAreaRelativeToLine;
                        ranges = new List<HighlightSegmentElement.HighlightSpan>() {new HighlightSegmentElement.HighlightSpan((int)r.Left, (int)r.Right, ss)};
                    }
                    else
                    {
                        var r = info.InlineAreaRelativeToLine;
                        ranges = new List<HighlightSegmentElement.HighlightSpan>() {new HighlightSegmentElement.HighlightSpan((int)r.Left, (int)r.Right, ss)};
                    }
                        
                }
            }

            if (info.Line is INestedSource sl)
            {
                // Distinct drops a highlight behaviour shared by several items, so its range is
                // drawn once.
                var l = sl.GetItems()?.Select(s => s.Behavior).OfType<IRangeHighlight>().Distinct();
                var e = (sl as IEntryProvider)?.GetEntries();

                if (l != null || e != null)
                {
                    foreach (var r in IterateRanges(info.Line, l, e))
                    {
                        var startPosition = r.StartPosition;
                        var endPosition = r.EndPosition;
                        // A range that starts or ends on another line is measured with a null
                        // anchor at offset 0 or int.MaxValue, which stand for this line's start
                        // and end.
                        var start = startPosition.Line == info.Line
                            ? info.StructuredPositionToPixels(startPosition.Anchor, startPosition.Offset).X
                            : info.StructuredPositionToPixels(null, 0).X;
                        var end = endPosition.Line == info.Line
                            ? info.StructuredPositionToPixels(endPosition.Anchor, endPosition.Offset).X
                            : info.StructuredPositionToPixels(null, int.MaxValue).X;
                        if (ranges == null)
                            ranges = new List<HighlightSegmentElement.HighlightSpan>();
                        // Pixel positions are truncated to whole pixels, and the stale brush, when
                        // present, overrides the range's own brush.
                        ranges.Add(new HighlightSegmentElement.HighlightSpan((int)start, (int)end, _staleHighlightBrush ?? r.Brush));
                    }
                }
            }


            // Returning null when there are no spans removes any previous element for the line.
            if (ranges == null)
                return null;

            var areaRelativeToLine = info.InlineAreaRelativeToLine;
            var eh = existingItem as HighlightSegmentElement;
            // Reusing the existing element skips re-rendering when nothing visible changed.
            if (eh != null && eh.Spans.SequenceEqual(ranges) && eh.BoundsMatch(areaRelativeToLine))
                return existingItem;

            var outputLayer = _owner.SelectLayer(info);
            // Text-area mode also selects line drawing instead of filled rectangles.
            return new HighlightSegmentElement(outputLayer, areaRelativeToLine, ranges, _owner.usesTextAreaBounds);
        }


        public void Dispose()
        {
        }

        struct ColoredRange
        {
            public readonly Brush Brush;
            public EditPosition StartPosition;
            public EditPosition EndPosition;

            public ColoredRange(Brush brush, EditPosition start, EditPosition end)
            {
                this.Brush = brush;
                this.StartPosition = start;
                this.EndPosition = end;
            }
        }
    }
}
