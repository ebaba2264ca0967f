/*
 * Draws line numbers in an editor margin docked on the left. The margin's only child is an
 * ElementLayer, which it exposes as Layer. Each layout pass session turns a line's Key into a
 * LineNumberElement on that layer and reuses the old element when the text is unchanged.
 * MeasureOverride sets the margin width and caches it in _width, and the elements use that value
 * to right-align their text.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using System.Windows;
using System.Windows.Media;

public class LineNumberBar : PortableSimpleControlWithChildren, IEditorChild, IDockPanel, ILayoutProvider2
{
	readonly AdvancedEditorPresenter _presenter;
	double _width;

	public FrameworkElement Control => this;
	public PortableDirection Edge => PortableDirection.Left;
	public int Order => 0;

	public ILayoutProvider2 Content => this;
    public IControlsLayer Layer { get { return _lineNumbersCanvas; } }

    private ElementLayer _lineNumbersCanvas = new ElementLayer();

	public LineNumberBar(AdvancedEditorPresenter presenter)
	{
		_presenter = presenter;
		Children.Add(_lineNumbersCanvas);
	}

	protected override Size MeasureOverride(Size constraint)
	{
		// The width is five M glyph widths plus padding on each side, so MWidth 8 and padding 4
		// give 48. The assignment also stores _width, which ArrangeOnLayer reads afterwards.
		return new Size(_width = _presenter.GlyphFactory.MWidth * 5 + _presenter.PortableTheme.LineNumberBarPadding * 2, constraint.Height);
	}

	protected override void OnRender(DrawingContext dc)
	{
		var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
		dc.DrawRectangle(_presenter.Background, null, rect);
	}

	public ILayoutPassSession BeginLayoutPass(IEditorContext context)
	{
		return new LineNumberLayoutPass(this);
	}

	class LineNumberElement : TextRunElement
	{
        readonly LineNumberBar _owner;
        public LineNumberElement(LineNumberBar owner, GlyphRun run, double[] advanceWidths, Brush fillBrush, int lineHeight, IControlsLayer root, string text) : base(run, advanceWidths, fillBrush, lineHeight, root, text)
		{
            _owner = owner;
        }

        public override void ArrangeOnLayer(ILineView context, LayerClip positioning)
		{
			// Right-aligns the number inside the bar. With left 0, _width 48, text width 16 and
			// padding 4, the text starts at x = 28.
			Host.Offset = new Vector(positioning.ArrangeRect.Left + _owner._width - ElementSize.Width - _owner._presenter.PortableTheme.LineNumberBarPadding, positioning.ArrangeRect.Top);
		}
	}

	class LineNumberLayoutPass : ILayoutPassSession, System.IDisposable
	{
		readonly LineNumberBar _this;

		public LineNumberLayoutPass(LineNumberBar @this)
		{
			_this = @this;
		}

		public ReadyState Pass => ReadyState.Pending;

		public ILayoutElement CreateLineRelatedElement(ILineView context, ILayoutElement oldElement)
		{
            // Lines in MatchMode.Second get no number element.
            if (context.ViewMode == MatchMode.Second)
			{
				return null;
			}
			var lineNumberText = context.Line?.Key;
			if (lineNumberText == null)
            {
                return null;
            }
            
            // Reusing the element when its text is unchanged avoids building a new glyph run.
            if (oldElement is LineNumberElement element && element.Text == lineNumberText)
            {
                return element;
            }

            var newRun = _this._presenter.GlyphFactory.GetGlyphRun(lineNumberText, out var advanceWidths);
			return new LineNumberElement(_this, newRun, advanceWidths, _this._presenter.PortableTheme.LineNumberText, _this._presenter.GlyphFactory.LineHeight, _this._lineNumbersCanvas, lineNumberText)
            {
                LayoutKind = Severity.Error,
            };
		}
		public void Dispose()
		{
		}
	}
}
