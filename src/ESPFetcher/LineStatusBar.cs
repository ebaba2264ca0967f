/*
 * Draws a per-line status marker in an editor margin docked on the left, on an ElementLayer child
 * exposed as Layer. When ShowStatus is off, each line's Source category becomes a filled rectangle
 * brushed from the supplied TokenCategory map. When ShowStatus is on, the status kinds of the
 * line's IQueryable items are folded into one Step, which is drawn as a small glyph. The glyph
 * brushes come lazily from the host's theme through HostWatcher. Bind adds a text tooltip when
 * ShowStatus is on and the line has exactly one IQueryable item.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public class LineStatusBar : PortableSimpleControlWithChildren, IEditorChild, IDockPanel, ILayoutProvider2, IDockBinder
{
	readonly TooltipHoverMonitor _managedWorkspaceAccessor;
	readonly AdvancedEditorPresenter _presenter;
	readonly IEnumBrushMap<TokenCategory> _StatusBrushes;
    readonly HostWatcher _HostWatcher;
    IBrushProvider glyphBrushes;

    public FrameworkElement Control => this;
	public PortableDirection Edge => PortableDirection.Left;
	public int Order => 0;

	public ILayoutProvider2 Content => this;
    public IControlsLayer Layer { get { return _lineErrorCanvas; } }

    private ElementLayer _lineErrorCanvas = new ElementLayer();

	public LineStatusBar(AdvancedEditorPresenter presenter, IEnumBrushMap<TokenCategory> statusBrushes)
	{
		_presenter = presenter;
		_StatusBrushes = statusBrushes;
		_HostWatcher = new HostWatcher(this);
		Children.Add(_lineErrorCanvas);
	}

	protected override Size MeasureOverride(Size constraint)
	{
		// The width comes from the theme and does not depend on content.
		return new Size(_presenter.PortableTheme.LineStatusBarWidth, constraint.Height);
	}

	protected override void OnRender(DrawingContext dc)
	{
		var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
		dc.DrawRectangle(_presenter.Background, null, rect);
	}

	IEnumBrushMap<Step> GetGlyphBrushes()
	{
		// Only a non-null lookup is cached. While no host is known, each call tries the lookup
		// again.
		if (glyphBrushes != null)
			return glyphBrushes as IEnumBrushMap<Step>;
		glyphBrushes = _HostWatcher.Host?.Theme.GetRegistration(typeof(Step)).Collection;
		return glyphBrushes as IEnumBrushMap<Step>;
	}

	public ILayoutPassSession BeginLayoutPass(IEditorContext context)
	{
		return new LineStatusLayoutPass(this);
	}

	public void Bind(TooltipRequestEventArgs args, IProjectNode line)
	{
		if (ShowStatus)
		{
			var items = line?.GetItems(true)?.OfType<IQueryable>()?.ToArray();
			// A tooltip is shown only when there is exactly one item. With zero items or several
			// items, args is left unchanged.
			if (items != null && items.Length == 1)
			{
				var tooltip = items[0].GetTooltip();
				if (tooltip != null)
					args.Content = new TextBlock() { Text = tooltip };
			}
		}
	}

	public bool ShowStatus { get; set; }

	class LineStatusLayoutPass : ILayoutPassSession, IDisposable
	{
		readonly LineStatusBar _this;

		public LineStatusLayoutPass(LineStatusBar @this)
		{
			_this = @this;
		}

		public ReadyState Pass => ReadyState.Ready;

		public ILayoutElement CreateLineRelatedElement(ILineView context, ILayoutElement oldElement)
		{
			if (_this.ShowStatus)
			{
				var items = context.Line?.GetItems(true)?.OfType<IQueryable>()?.ToArray();
				if (items != null)
				{
					// The items are folded into one kind. A kind that differs from the current one
					// is adopted while glyphKind is still 0, and a second distinct kind sets Five
					// and stops the loop. For example, One, One gives One, while One, Two gives
					// Five.
					var glyphKind = Step.None;
					foreach (var item in items.EnsureNotNull())
					{
						if (item.StatusKind != glyphKind)
						{
							if (glyphKind == 0)
								glyphKind = item.StatusKind;
							else
							{
								glyphKind = Step.Five;
								break;
							}
						}
					}

					// A result of 0 means no item had a kind to show, so the line gets no glyph.
					if (glyphKind != 0)
					{
						// The old element is reused only when it has the same glyph kind.
						// Otherwise a new glyph is built.
						if (oldElement is LineStatusGlyphElement element && element.GlyphKind == glyphKind)
							return oldElement;

						var box = context.InlineAreaRelativeToLine;
						var glyphLayer = _this.Layer;
						var x1 = 0;
						var y = box.Top;
						var dim = UIElementExtensions.GetRenderSize(_this);
						// The glyph rectangle starts at x 0, spans the bar's rendered width and
						// covers the line's inline area vertically.
						return new LineStatusGlyphElement(glyphLayer, new Rect(x1, y, dim.Width, box.Height), glyphKind, _this.GetGlyphBrushes());
					}
				}

				return null;
			}

			// When ShowStatus is off, the line's Source category picks the brush. A value of 0
			// means no marker.
			var status = context.Line.Source;
			if (status == 0)
				return null;

			// The old rectangle is kept when its category matches, which avoids creating a new
			// element.
			if (oldElement is LineStatusBrushElement element1 && element1.MarkerKind == status)
				return oldElement;

			var brush = _this._StatusBrushes.GetBrush(status);
			var box1 = context.InlineAreaRelativeToLine;
			var layer = _this.Layer;
			var x = 0;
			var y1 = box1.Top;
			var dim1 = UIElementExtensions.GetRenderSize(_this);
			return new LineStatusBrushElement(layer, brush, new Rect(x, y1, dim1.Width, box1.Height), status);

		}
		public void Dispose()
		{
		}

        private class LineStatusBrushElement : FilledRectElement
        {
            private readonly TokenCategory _status;

            public LineStatusBrushElement(IControlsLayer root, Brush fillBrush, Rect bounds, TokenCategory status) : base(root, fillBrush, bounds)
            {
                _status = status;
                LayoutKind = Severity.Error;
            }

            public TokenCategory MarkerKind => _status;
        }

		private class LineStatusGlyphElement : LayoutElement
		{
			private Rect _bounds;
			private readonly IEnumBrushMap<Step> _brushes;
			private readonly Step _glyphKind;

            public LineStatusGlyphElement(IControlsLayer root, Rect bounds, Step glyphKind, IEnumBrushMap<Step> brushes) : base(root)
            {
                _bounds = bounds;
				_glyphKind = glyphKind;
				_brushes = brushes;
                LayoutKind = Severity.Error;
            }
			public Step GlyphKind => _glyphKind;

			public override System.Windows.Size Measure(System.Windows.Size constraint)
			{
				// Returning Right and Bottom makes the measured size cover the rectangle together
				// with its offset from the origin.
				return new Size(_bounds.Right, _bounds.Bottom);
			}

			public override void Render(DrawingContext dc)
			{
				var thick = 2;
				var midVer = (int)(_bounds.Top + Math.Round(_bounds.Height / 2));
				var midHor = (int)(_bounds.Left + Math.Round(_bounds.Width / 2));
				var side = (int)_bounds.Width;
				var gap = 2;
				// Five draws its cross with One's brush. gap also serves as the pen thickness,
				// which is 2.
				var pen = new Pen(_brushes?.GetBrush(GlyphKind == Step.Five ? Step.One : GlyphKind), gap);
				switch (GlyphKind)
				{
					// One draws a plus sign: a full-width horizontal line and a vertical line of
					// length side through the centre.
					case Step.One:
						dc.DrawLine(pen, new Point(_bounds.Left, midVer), new Point(_bounds.Right, midVer));
						dc.DrawLine(pen, new Point(midHor, midVer - side / 2), new Point(midHor, midVer + side / 2));
						break;

					// Two draws a single horizontal bar through the middle.
					case Step.Two:
						dc.DrawLine(pen, new Point(_bounds.Left, midVer), new Point(_bounds.Right, midVer));
						break;

					// Three draws two strokes from the left top and left bottom, inset by thick,
					// that meet at the right middle, forming a right-pointing chevron.
					case Step.Three:
						dc.DrawLine(pen, new Point(_bounds.Left, _bounds.Top + thick), new Point(_bounds.Right, midVer));
						dc.DrawLine(pen, new Point(_bounds.Left, _bounds.Bottom - thick), new Point(_bounds.Right, midVer));
						break;

					// Four mirrors Three, so the chevron points left.
					case Step.Four:
						dc.DrawLine(pen, new Point(_bounds.Right, _bounds.Top + thick), new Point(_bounds.Left, midVer));
						dc.DrawLine(pen, new Point(_bounds.Right, _bounds.Bottom - thick), new Point(_bounds.Left, midVer));
						break;

					case Step.Five:
						// This vertically centres a block made of a plus of height side, the gap
						// and the bar. With top 0, height 20 and width 10, halfRect =
						// (20-10-2-2)/2 = 3, the plus spans y 3 to 13, and the bar sits at y 15.
						var halfRect = (int)_bounds.Top + (int)(_bounds.Height - side - gap - thick) / 2;
						dc.DrawLine(pen, new Point(_bounds.Left, halfRect + side / 2), new Point(_bounds.Right, halfRect + side / 2));
						dc.DrawLine(pen, new Point(midHor, halfRect), new Point(midHor, halfRect + side));
						// The bar below the plus uses Two's brush, so Five shows a plus over a
						// minus.
						pen = new Pen(_brushes?.GetBrush(Step.Two), gap);
						dc.DrawLine(pen, new Point(_bounds.Left, halfRect + side + thick), new Point(_bounds.Right, halfRect + side + thick));
						break;
				}
			}
		}
	}

}
