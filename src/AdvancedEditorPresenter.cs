/*
 * Supplies the editor's theming and scroll-bar pieces: a theme of default colors and sizes, a
 * docked edge stripe, and AdvancedScrollBar, which turns mouse, wheel and timer input into a
 * clamped Value and draws buttons, thumb and overlay markers. Input handlers set shared state: the
 * highlighted element, the drag offset, and the auto-scroll delta and limit. UpdateValue clamps
 * each new value and raises AdvancedScrollBarScrolled. Property changes invalidate arrange, and
 * ArrangeOverride then recomputes the thumb's pixel start and size, which hit testing and OnRender
 * read. Overlay blocks come from IPager sources and are described by OverlayStyle and
 * OverlayBlock, and ArrowGeometryFactory builds the triangular button glyphs.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	[ClassCommand("Editor")]
	public class AdvancedEditorTheme
	{
		/// <summary>
		/// These four properties read the current field each time they are used, so changing
		/// LineNumberBarPadding or LineNumberText also changes what they return.
		/// </summary>
		public int OutlineBarPadding => LineNumberBarPadding;
		public Brush OutlineBarForeground => LineNumberText;
		public Brush CollapsibleRegionBannerText => LineNumberText;
		public Brush VerticalSplitterColor => LineNumberText;

		public int CaretBlinkInterval = 500;
		public int AutoScrollInterval = 100;

		public int EndOfLineSelectionWidth = 5;
		public int LineStatusBarWidth = 6;
		public int StaleLineOpacity = 50;

		public Brush Background = Brushes.White;
		public Brush Foreground = Brushes.Black;
		public Brush LineNumberText = Brushes.DarkGray;

		public Brush TextHighlight = Brushes.LightSkyBlue;

		public Brush EditedLineFill = Brushes.DarkMagenta;
		public Brush EditedLineBorder = Brushes.Yellow;

		public int LineNumberBarPadding = 5;
		public int VerticalSplitterThickness = 1;
		public int VerticalSplitterPadding = 5;
	}
}

public class EditorException : Exception
{
	public EditorException(string message) : base(message)
	{
	}
}

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public sealed class AdvancedEditorPresenterWithSystemColors : AdvancedEditorPresenter
	{
		/// <summary>
		/// Passes null and the ReuseRegularTextBoxColors flag to the base presenter, then turns the
		/// line number bar off.
		/// </summary>
		public AdvancedEditorPresenterWithSystemColors() : base(null, AdvancedEditorPresenter.AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors)
		{
			ShowLineNumberBar = false;
		}
	}
}

/// <summary>
/// A solid strip of fixed thickness docked to one edge. For Left or Right the thickness is its
/// Width, otherwise its Height, and the other axis takes whatever the constraint offers.
/// </summary>
public class EdgeStripeControl : PortableSimpleControl, IDockPanel
{
	private Brush _Brush;

	public PortableDirection Edge { get; private set; }

	public FrameworkElement Control => this;
	public int Order => 0;

	public EdgeStripeControl(Brush brush, PortableDirection edge, int size)
	{
		_Brush = brush;
		Edge = edge;
		_Size = size;
		if (Edge == PortableDirection.Left || Edge == PortableDirection.Right)
			Width = _Size;
		else
			Height = _Size;
	}

	private readonly int _Size;

	protected override Size MeasureOverride(Size constraint)
	{
		if (Edge == PortableDirection.Left || Edge == PortableDirection.Right)
			return new Size(_Size, constraint.Height);
		else
			return new Size(constraint.Width, _Size);
	}

	/// <summary>
	/// Fills the whole current bounds with the brush given at construction.
	/// </summary>
	protected override void OnRender(DrawingContext dc)
	{
		var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
		dc.DrawRectangle(_Brush, null, rect);
	}

	public override string ToString() => $"{_Brush} ({Edge})";
}

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public class AdvancedScrollBar : PortableSimpleControl, IDockPanel
	{
		/// <summary>
		/// Value, MaxValue, ViewportSize and the click amounts are in scroll units, not pixels.
		/// Changes to Value, MaxValue and ViewportSize are turned into arrange and visual
		/// invalidation in OnPropertyChanged.
		/// </summary>
		public static readonly TypedDependencyProperty<Orientation> OrientationProperty = PropertyRegistrar<Orientation>.Register2<AdvancedScrollBar>(nameof(Orientation), Orientation.Horizontal, RenderOptions2.None2);
		public static readonly TypedDependencyProperty<double> ViewportSizeProperty = PropertyRegistrar<double>.Register2<AdvancedScrollBar>(nameof(ViewportSize), 0, RenderOptions2.None2);
		public static readonly TypedDependencyProperty<double> MaxValueProperty = PropertyRegistrar<double>.Register2<AdvancedScrollBar>(nameof(MaxValue), 0, RenderOptions2.None2);
		public static readonly TypedDependencyProperty<double> ClickAmountProperty = PropertyRegistrar<double>.Register2<AdvancedScrollBar>(nameof(ClickAmount), 0, RenderOptions2.None2);
		public static readonly TypedDependencyProperty<double> ValueProperty = PropertyRegistrar<double>.Register2<AdvancedScrollBar>(nameof(Value), 0, RenderOptions2.None2);
		public static readonly TypedDependencyProperty<double> ButtonClickDeltaProperty = PropertyRegistrar<double>.Register2<AdvancedScrollBar>(nameof(ButtonClickDelta), 1, RenderOptions2.None2);
		/// <summary>
		/// Cached copy of the Orientation property, kept up to date by OnPropertyChanged and read
		/// by Edge, IsVertical and the size helpers.
		/// </summary>
		private Orientation _Orientation;

		public Orientation Orientation { get => this.GetValue(OrientationProperty); set => this.SetValue(OrientationProperty, value); }
		public double ViewportSize { get => this.GetValue(ViewportSizeProperty); set => this.SetValue(ViewportSizeProperty, value); }
		public double MaxValue { get => this.GetValue(MaxValueProperty); set => this.SetValue(MaxValueProperty, value); }
		public double ClickAmount { get => this.GetValue(ClickAmountProperty); set => this.SetValue(ClickAmountProperty, value); }
		public double Value { get => this.GetValue(ValueProperty); set => this.SetValue(ValueProperty, value); }
		public double ButtonClickDelta { get => this.GetValue(ButtonClickDeltaProperty); set => this.SetValue(ButtonClickDeltaProperty, value); }

		FrameworkElement IDockPanel.Control => this;
		public int Order => 0;

		/// <summary>
		/// A vertical bar docks on the right edge, and any other bar docks at the bottom.
		/// </summary>
		public PortableDirection Edge => _Orientation == Orientation.Vertical ? PortableDirection.Right : PortableDirection.Bottom;

		private bool IsVertical => _Orientation == Orientation.Vertical;

		/// <summary>
		/// Thickness comes from the assigned Width or Height, while length comes from the laid-out
		/// Bounds along the scroll axis.
		/// </summary>
		private int EffectiveThickness => IsVertical ? (int)Width : (int)Height;
		private int VisualLength => IsVertical ? (int)Bounds.Height : (int)Bounds.Width;

		private ScrollBarTheme _PortableTheme = new ScrollBarTheme();
		/// <summary>
		/// NaN in these three fields means no pointer position is known, no thumb drag is in
		/// progress, or no auto-scroll stop point is set.
		/// </summary>
		private double _LastKnownDistance = double.NaN;
		private double _MouseDownThumbOffset = double.NaN;
		private double _AutoScrollLimit = double.NaN;
		/// <summary>
		/// Handlers may rewrite the wheel delta, measured in notches, before it is applied. Because
		/// it is passed by ref, each handler sees the previous handler's result.
		/// </summary>
		public delegate void ScrollDeltaFilter(ref double delta);
		public event ScrollDeltaFilter FilterScrollDelta;
		public AdvancedScrollBar()
		{
			// The timer starts disabled and is switched on only while a button or track press is
			// auto-scrolling. A theme change replaces _PortableTheme and redoes layout, because
			// ShowButtons changes the usable track length.
			_ScrollTimer = CreateDisabledTimer(200, AutoScrollTimer_Tick);
			_ThemeHandle = ElementHelper.MonitorTheme<ScrollBarTheme>(this, theme =>
			{
				_PortableTheme = theme;
				InvalidateMeasure();
				InvalidateArrange();
				InvalidateVisual();
			});
		}

		/// <summary>
		/// Steps Value by AutoScrollDelta but never past _AutoScrollLimit in the direction of
		/// travel, so paging toward a clicked track point stops there. Example: Value 400, delta
		/// −50 and limit 370 give 350, which is raised to 370; later ticks produce 370 again, and
		/// UpdateValue ignores them.
		/// </summary>
		private void AutoScrollTimer_Tick(object sender, EventArgs e)
		{
			double delta = Value + AutoScrollDelta;
			if (!double.IsNaN(_AutoScrollLimit))
			{
				if (AutoScrollDelta > 0 && delta > _AutoScrollLimit)
					delta = _AutoScrollLimit;
				else if (AutoScrollDelta < 0 && delta < _AutoScrollLimit)
					delta = _AutoScrollLimit;
			}

			UpdateValue(delta);
		}

		protected override void OnPropertyChanged(DependencyChangedArgs args)
		{
			if (args.IsProperty(OrientationProperty))
				_Orientation = (Orientation)args.NewValue;
			else if (args.IsProperty(ValueProperty) || args.IsProperty(MaxValueProperty) || args.IsProperty(ViewportSizeProperty))
			{
				// When there is nothing to scroll (MaxValue and Value both 0), hit testing reports
				// no element and presses are ignored.
				_ViewportFitsAll = MaxValue == 0 && Value == 0;
				InvalidateArrange();
				InvalidateVisual();
			}

			base.OnPropertyChanged(args);
		}

		private void UpdateHighlightedElement(double mouseDistance)
		{
			var newElement = GetHighlightedElement(mouseDistance, out var targetDistanceDelta);
			if (newElement != _HighlightedElement)
			{
				_HighlightedElement = newElement;
				InvalidateVisual();
			}
		}

		private enum HighlightedElementType
		{
			None,
			Button1,
			Thumb,
			Button2
		}

		/// <summary>
		/// When the theme shows buttons, they take one thickness at each end and are checked before
		/// the thumb. The thumb span is half-open, [start, start+size). targetDistanceDelta is the
		/// pointer's pixel offset inside the thumb, and NaN otherwise.
		/// </summary>
		private HighlightedElementType GetHighlightedElement(double mouseDistance, out double targetDistanceDelta)
		{
			targetDistanceDelta = double.NaN;
			if (double.IsNaN(mouseDistance) || _ViewportFitsAll)
				return HighlightedElementType.None;
			if (_PortableTheme.ShowButtons)
			{
				if (mouseDistance < EffectiveThickness)
					return HighlightedElementType.Button1;
				if (mouseDistance > VisualLength - EffectiveThickness)
					return HighlightedElementType.Button2;
			}


			if (mouseDistance >= _ThumbStart && mouseDistance < (_ThumbStart + _ThumbSize))
			{
				targetDistanceDelta = mouseDistance - _ThumbStart;
				return HighlightedElementType.Thumb;
			}

			return HighlightedElementType.None;
		}



		protected override Size MeasureOverride(Size constraint)
		{
			return base.MeasureOverride(constraint);
		}

		/// <summary>
		/// A new size changes VisualLength, so the thumb geometry must be recomputed and redrawn.
		/// </summary>
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			InvalidateArrange();
			InvalidateVisual();
		}

		/// <summary>
		/// Refreshes the hover state. During a thumb drag it converts the pointer to scroll units
		/// and adds the offset taken at press, so the grip point stays under the pointer.
		/// </summary>
		protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
		{
			var pos = e.GetPosition(this);
			_LastKnownDistance = IsVertical ? pos.Y : pos.X;

			UpdateHighlightedElement(_LastKnownDistance);
			if (!double.IsNaN(_MouseDownThumbOffset))
			{
				double newMouseTargetDistance = PixelDistanceToTargetDistance(IsVertical ? pos.Y : pos.X);
				UpdateValue(newMouseTargetDistance + _MouseDownThumbOffset);
			}

			base.OnMouseMove(e);
		}

		/// <summary>
		/// Leaving the bar clears hover and ends any drag or auto-scroll, stopping the timer.
		/// </summary>
		protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseLeave(e);

			if (_HighlightedElement != HighlightedElementType.None)
			{
				_HighlightedElement = HighlightedElementType.None;
				InvalidateVisual();
			}

			_MouseDownThumbOffset = double.NaN;
			_LastKnownDistance = double.NaN;
			AutoScrollDelta = 0;
			_ScrollTimer.IsEnabled = false;
		}

		private bool IsShiftDown => System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) ||
									System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);

		protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
		{
			// Acts only on the Pressed2 result of ToPortableMouseButton, and only when there is
			// something to scroll. Which element was hit comes from the hover state set by the
			// last mouse move or arrange.
			if (UIElementExtensions.ToPortableMouseButton(e) == Severity3.Pressed2 && !_ViewportFitsAll)
			{
				var pos = e.GetPosition(this);
				var v = IsVertical ? pos.Y : pos.X;
				var targetDist = PixelDistanceToTargetDistance(v);

				_AutoScrollLimit = double.NaN;
				if (_HighlightedElement == HighlightedElementType.Button1)
					AutoScrollDelta = -ButtonClickDelta;
				else if (_HighlightedElement == HighlightedElementType.Button2)
					AutoScrollDelta = ButtonClickDelta;
				else if (_HighlightedElement == HighlightedElementType.Thumb)
				{
					// The thumb centre maps back to roughly Value, so this offset is Value minus
					// the clicked point in scroll units. Capturing the mouse keeps move events
					// arriving when the pointer leaves the bar.
					_MouseDownThumbOffset = PixelDistanceToTargetDistance(_ThumbStart + _ThumbSize / 2) - targetDist;
					UIElementExtensions.SetMouseCapture(e, this, true);
				}
				else if (_HighlightedElement == HighlightedElementType.None)
				{
					if (!double.IsNaN(targetDist))
					{
						// Shift+click jumps straight to the clicked position. A plain click pages
						// by half a viewport toward it, and the limit set below stops the paging
						// at that point.
						if (IsShiftDown)
							UpdateValue(targetDist);
						else
						{
							if (v < _ThumbStart)
								AutoScrollDelta = -ViewportSize / 2;
							else if (v > _ThumbStart + _ThumbSize)
								AutoScrollDelta = ViewportSize / 2;
							_AutoScrollLimit = targetDist;
						}

					}
				}

				// The first step is applied at once, and the timer repeats it while the button
				// stays down. For a thumb press AutoScrollDelta is 0, so the timer stays off and
				// the value does not change.
				_ScrollTimer.IsEnabled = AutoScrollDelta != 0;
				UpdateValue(Value + AutoScrollDelta);
			}
			base.OnMouseDown(e);
		}

		/// <summary>
		/// Converts a pixel position along the track to the Value that would centre the viewport
		/// there. Example: length 200 and thickness 16 with buttons turn position 100 into 84 of
		/// 168; with MaxValue 900 and ViewportSize 100, 84/168 × 1000 − 50 = 450. Returns NaN when
		/// the track has no length.
		/// </summary>
		private double PixelDistanceToTargetDistance(double mouseDistance)
		{
			double length = VisualLength;
			double targetDist = double.NaN;
			if (_PortableTheme.ShowButtons)
			{
				mouseDistance -= EffectiveThickness;
				length -= 2 * EffectiveThickness;
			}

			if (length > 0)
				targetDist = (mouseDistance / length) * (MaxValue + ViewportSize) - ViewportSize / 2;

			return targetDist;
		}

		protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			// 120 is the standard Windows wheel delta per notch, so one notch is 1 unit before
			// filtering. Positive deltas decrease Value; for example, Delta 240 moves Value from
			// 10 to 8.
			double delta = e.Delta / 120.0;
			FilterScrollDelta?.Invoke(ref delta);
			UpdateValue(Value - delta);
		}

		public event EventHandler<ScrollValueEventArgs> AdvancedScrollBarScrolled;

		/// <summary>
		/// Returns early when the request equals the current Value. Otherwise it clamps to [0,
		/// MaxValue], so 950 with MaxValue 900 becomes 900. It then stores the value and, when
		/// notify is true, raises AdvancedScrollBarScrolled with it.
		/// </summary>
		private void UpdateValue(double newValue, bool notify = true)
		{
			if (newValue == Value)
				return;

			if (newValue < 0)
				newValue = 0;
			if (newValue >= MaxValue)
				newValue = MaxValue;

			Value = newValue;
			if (notify)
				AdvancedScrollBarScrolled?.Invoke(this, new ScrollValueEventArgs(newValue));
		}

		protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			// Mouse capture is released only if a thumb drag had taken it.
			if (UIElementExtensions.ToPortableMouseButton(e) == Severity3.Released)
			{
				if (!double.IsNaN(_MouseDownThumbOffset))
					UIElementExtensions.SetMouseCapture(e, this, false);

				_MouseDownThumbOffset = double.NaN;
				_ScrollTimer.IsEnabled = false;
				AutoScrollDelta = 0;
			}
		}

		private DispatcherTimer _ScrollTimer;

		private HighlightedElementType _HighlightedElement;

		private System.IDisposable _ThemeHandle;

		/// <summary>
		/// Scroll units added at each press step or timer tick; 0 means no auto-scroll.
		/// </summary>
		private double AutoScrollDelta;

		/// <summary>
		/// Thumb start and size in pixels along the axis; the start already includes the top or
		/// left button. ArrangeOverride sets them, and hit testing and OnRender read them.
		/// </summary>
		private int _ThumbStart;
		private int _ThumbSize;
		private bool _ViewportFitsAll;

		/// <summary>
		/// Skips the thumb geometry when the bar is no longer than its thickness. Thumb size is the
		/// viewport's share of the track, with a minimum of half the thickness, and start is
		/// Value's share. Example: a track of 168 after buttons, ViewportSize 100, MaxValue 900 and
		/// Value 450 give size (int)16.8 = 16 and start 16 + (int)75.6 = 91. Hover is then checked
		/// again against the new thumb.
		/// </summary>
		protected override Size ArrangeOverride(Size arrangeSize)
		{
			int start = 0, length = VisualLength, thickness = EffectiveThickness;
			if (length <= 0 || length <= EffectiveThickness)
				return base.ArrangeOverride(arrangeSize);

			if (_PortableTheme.ShowButtons)
			{
				start += EffectiveThickness;
				length -= 2 * EffectiveThickness;
			}

			double value = Value, maxValue = MaxValue, viewportSize = ViewportSize;
			// With MaxValue 0 there is nothing to scroll, so the thumb size is 0 and OnRender
			// skips drawing it.
			if (maxValue == 0)
				_ThumbSize = _ThumbStart = 0;
			else
			{
				int thumbSize = (int)((viewportSize / (maxValue + viewportSize)) * length);
				int thumbStart = start + (int)((value / (maxValue + viewportSize)) * length);

				if (thumbSize < thickness / 2)
					thumbSize = thickness / 2;

				_ThumbSize = thumbSize;
				_ThumbStart = thumbStart;
			}

			UpdateHighlightedElement(_LastKnownDistance);
			return base.ArrangeOverride(arrangeSize);
		}

		/// <summary>
		/// Draws the background, the arrow buttons and the thumb, plus three columns of overlay
		/// blocks for vertical bars only. Any exception while drawing is caught and discarded.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);

			var bounds = Bounds;
			try
			{
				dc.DrawRectangle(_PortableTheme.Background, null, new Rect(0, 0, bounds.Width, bounds.Height));

				int thickness = EffectiveThickness;
				int start = 0, length = VisualLength;

				if (_PortableTheme.ShowButtons)
				{
					var button = new Rect(0, 0, thickness, thickness);
					// Each arrow is drawn inside its button square, inset by a third of the
					// thickness on each side. The second button is the same square shifted to the
					// far end.
					button = UIElementExtensions.InflateBy(button, -thickness / 3, -thickness / 3);
					var geometry = ArrowGeometryFactory.CreateArrow(IsVertical ? PortableDirection.Top : PortableDirection.Left, button.Top, button.Left, button.Right, button.Bottom);

					dc.DrawGeometry(_HighlightedElement == HighlightedElementType.Button1 ? _PortableTheme.ButtonHoverColor : _PortableTheme.ButtonColor, null, geometry);
					var offset = VisualLength - thickness;
					if (IsVertical)
						button = UIElementExtensions.OffsetBy(button, new Vector(0, offset));
					else
						button = UIElementExtensions.OffsetBy(button, new Vector(offset, 0));

					geometry = ArrowGeometryFactory.CreateArrow(IsVertical ? PortableDirection.Bottom : PortableDirection.Right, button.Top, button.Left, button.Right, button.Bottom);

					dc.DrawGeometry(_HighlightedElement == HighlightedElementType.Button2 ? _PortableTheme.ButtonHoverColor : _PortableTheme.ButtonColor, null, geometry);

					length -= 2 * thickness;
					start += thickness;
				}

				if (_ThumbSize != 0)
				{
					// The thumb is inset 3 pixels across the bar, and rounded with a radius of
					// half the thickness when the theme asks for it.
					int thumbOffset = 3;
					var brush = _HighlightedElement == HighlightedElementType.Thumb ? _PortableTheme.ThumbHoverColor : _PortableTheme.ThumbColor;
					double rounding = _PortableTheme.ThumbRounding ? (thickness / 2) : 0;
					if (IsVertical)
						UIElementExtensions.DrawUniformRoundedRectangle(dc, brush, null, new Rect(thumbOffset, _ThumbStart, thickness - 2 * thumbOffset, _ThumbSize), rounding);
					else
						UIElementExtensions.DrawUniformRoundedRectangle(dc, brush, null, new Rect(_ThumbStart, thumbOffset, _ThumbSize, thickness - 2 * thumbOffset), rounding);
				}

				if (Orientation == Orientation.Vertical)
				{
					// Left and right overlays are quarter-thickness strips at each side, and the
					// mid overlay is a strip of the same width centred in the bar. Block positions
					// are relative to the track and are shifted past the top button.
					int narrowThickness = thickness / 4;
					int thumbOffset = thickness / 2;

					foreach (var block in _LeftOverlay?.GetScrollBars(length, (int)(MaxValue + ViewportSize), _PortableTheme) ?? new OverlayBlock[0])
					{
						if (block.Length > 0 && block.Style.Fill != null)
						{
							DrawOverlayBlock(dc, new Rect(0, start + block.Start, narrowThickness, block.Length), block.Style);
						}
					}

					foreach (var block in _RightOverlay?.GetScrollBars(length, (int)(MaxValue + ViewportSize), _PortableTheme) ?? new OverlayBlock[0])
					{
						if (block.Length > 0 && block.Style.Fill != null)
						{
							DrawOverlayBlock(dc, new Rect(thickness - narrowThickness, start + block.Start, narrowThickness, block.Length), block.Style);
						}
					}

					foreach (var block in _MidOverlay?.GetScrollBars(length, (int)(MaxValue + ViewportSize), _PortableTheme) ?? new OverlayBlock[0])
					{
						if (block.Length > 0 && block.Style.Fill != null)
						{
							DrawOverlayBlock(dc, new Rect(thumbOffset - narrowThickness / 2, start + block.Start, narrowThickness, block.Length), block.Style);
						}
					}

					// Remembers each overlay's Count (−1 when absent) so that
					// InvalidateIfOverlaysChanged can tell whether a repaint is needed.
					_LeftOverlayGeneration = _LeftOverlay?.Count ?? -1;
					_RightOverlayGeneration = _RightOverlay?.Count ?? -1;
					_MidOverlayGeneration = _MidOverlay?.Count ?? -1;
				}
			}
			catch
			{
			}
		}

		private void DrawOverlayBlock(DrawingContext dc, Rect targetRect, OverlayStyle style)
		{
			if (style.IsOutline)
			{
				// Insetting by half a pixel keeps the 1-pixel outline pen inside the block's
				// rectangle.
				targetRect.Inflate(-0.5, -0.5);
				dc.DrawRectangle(null, new Pen(style.Fill, 1), targetRect);
			}
			else if (style.SecondFill != null)
			{
				// A second fill splits the block into left and right halves.
				dc.DrawRectangle(style.Fill, null, new Rect(targetRect.Left, targetRect.Top, targetRect.Width / 2, targetRect.Height));
				dc.DrawRectangle(style.SecondFill, null, new Rect(targetRect.Left + targetRect.Width / 2, targetRect.Top, targetRect.Width / 2, targetRect.Height));
			}
			else
				dc.DrawRectangle(style.Fill, null, targetRect);
		}

		private int _LeftOverlayGeneration, _RightOverlayGeneration, _MidOverlayGeneration;

		/// <summary>
		/// Compares each overlay's current Count with the one recorded at the last render and
		/// repaints if any differ. Only a change in Count triggers the repaint.
		/// </summary>
		internal void InvalidateIfOverlaysChanged()
		{
			if (_LeftOverlay != null && _LeftOverlay.Count != _LeftOverlayGeneration)
				InvalidateVisual();
			if (_RightOverlay != null && _RightOverlay.Count != _RightOverlayGeneration)
				InvalidateVisual();
			if (_MidOverlay != null && _MidOverlay.Count != _MidOverlayGeneration)
				InvalidateVisual();
		}

		private IPager _LeftOverlay, _RightOverlay, _MidOverlay;

		/// <summary>
		/// Replacing an overlay source repaints at once.
		/// </summary>
		public IPager LeftOverlay
		{
			get => _LeftOverlay; set
			{
				_LeftOverlay = value;
				InvalidateVisual();
			}
		}
		public IPager RightOverlay
		{
			get => _RightOverlay; set
			{
				_RightOverlay = value;
				InvalidateVisual();
			}
		}
		public IPager MidOverlay
		{
			get => _MidOverlay; set
			{
				_MidOverlay = value;
				InvalidateVisual();
			}
		}
	}

	/// <summary>
	/// ShowButtons decides whether the ends of the track are arrow buttons, and so how long the
	/// usable track is.
	/// </summary>
	[ClassCommand("Scroll Bars")]
	public class ScrollBarTheme
	{
		public Brush Background = Brushes.LightGray;
		public Brush ButtonColor = Brushes.DarkGray;
		public Brush ThumbColor = Brushes.DarkGray;
		public Brush ThumbHoverColor = Brushes.Gray;
		public Brush ButtonHoverColor = Brushes.Gray;
		public bool ThumbRounding = false;
		public bool ShowButtons = true;
		public int MinimumHighlightBlockLength = 5;
		public int MinimumHighlightBlockSpacing = 5;
	}
}

public class ScrollValueEventArgs : EventArgs
{
	public readonly double Value;
	public ScrollValueEventArgs(double value)
	{
		Value = value;
	}
}

public struct OverlayStyle
{
	/// <summary>
	/// Fill and IsOutline are fixed at construction, while SecondFill stays settable and defaults
	/// to null.
	/// </summary>
	public readonly Brush Fill;
	public Brush SecondFill;
	public readonly bool IsOutline;
	public override string ToString() => Fill.ToString();

	public OverlayStyle(Brush fill, bool isOutline = false)
	{
		Fill = fill;
		SecondFill = null;
		IsOutline = isOutline;
	}
}

public struct OverlayBlock
{
	public readonly int Start;
	public readonly int Length;

	/// <summary>
	/// End is exclusive: a block starting at 10 with length 5 spans 10..15.
	/// </summary>
	public int End => Start + Length;

	public override string ToString() => $"{Start}..{End} = {Style}";

	public OverlayBlock(OverlayStyle style, int start, int length)
	{
		Style = style;
		Start = start;
		Length = length;
	}
	public OverlayStyle Style;
}

public static class ArrowGeometryFactory
{
	/// <summary>
	/// Builds a closed triangle whose apex sits at the midpoint of the side named by d and whose
	/// base is the opposite side, within the box given by top, left, right and bottom. Any other
	/// direction yields null.
	/// </summary>
	public static PathGeometry CreateArrow(PortableDirection d, double t, double l, double r, double b)
	{
		switch (d)
		{
			case PortableDirection.Top:
				return PathBuilder.CreatePathGeometry(true, new[] { new Point(l + (r - l) / 2, t), new Point(l, b), new Point(r, b) });

			case PortableDirection.Bottom:
				return PathBuilder.CreatePathGeometry(true, new[] { new Point(l + (r - l) / 2, b), new Point(l, t), new Point(r, t) });

			case PortableDirection.Left:
				return PathBuilder.CreatePathGeometry(true, new[] { new Point(l, t + (b - t) / 2), new Point(r, t), new Point(r, b) });

			case PortableDirection.Right:
				return PathBuilder.CreatePathGeometry(true, new[] { new Point(r, t + (b - t) / 2), new Point(l, t), new Point(l, b) });

			default:
				return null;
		}

	}

}
