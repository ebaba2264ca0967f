using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using static ZalmeZa.Editor.TextDocumentCommands;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	// The editor control: shows the lines of an IEditorSession (normally an EditorDocument) with caret and selection,
	// routes keys and typed text to EditorCommandTarget, scrolls with AdvancedScrollBar, hosts the margins (IDockPanel)
	// and the element layers, and asks the element sources (ILayoutProvider2) for line elements at each layout pass.
	public class AdvancedEditorPresenter : PortableSimpleControlWithChildren, IDocumentViewCommands, ILayoutEngine, ILayoutInvalidator
	{
		[Flags]
		public enum AdvancedEditorPresenterFlags
		{
			None = 0,
			ReuseRegularTextBoxColors = 1,
			UseCodeFonts = 2,
			EnableTerminalCaretSemantics = 4,
			HideVerticalScrollBar = 8,
		}

		// How ShowContentAsOverlay shows its content: None = over the top right corner of the text area.
		public enum ActionKind { None }

		readonly AdvancedEditorPresenterFlags _Flags;
		IEditorSession _Session;
		EditorCommandTarget _Commands;
		GlyphMetrics _Glyphs;
		Vector _ScrollOffset;
		bool _CaretVisible = true;
		bool _HideHorizontalScrollBar, _HideCaret, _IsSingleLine;
		LineNumberBar _LineNumberBar;
		readonly List<LineNode> _LineNodes = new List<LineNode>();
		int _LayoutGeneration;
		IPager _MidScrollBarOverlay;

		readonly AdvancedScrollBar _VerticalScrollBar = new AdvancedScrollBar { Orientation = Orientation.Vertical, Width = 14 };
		readonly IScrollBarTray _HorizontalTray;
		readonly AuxiliaryControls.HorizontalScrollBarTray.ModelImpl _TrayModel;
		readonly TextArea _TextArea;
		readonly ElementLayer _BelowSelectionLayer = new ElementLayer(), _SelectionLayer = new ElementLayer(), _StaticOverlayLayer = new ElementLayer();
		readonly OverlayElementPanel _InteractiveLayer = new OverlayElementPanel();
		readonly List<IDockPanel> _Margins = new List<IDockPanel>();
		readonly List<ILayoutProvider2> _ElementSources = new List<ILayoutProvider2>();
		readonly Dictionary<(ILayoutProvider2, int), ElementHost> _Elements = new Dictionary<(ILayoutProvider2, int), ElementHost>();
		readonly System.Windows.Threading.DispatcherTimer _CaretTimer;

		public AdvancedEditorTheme PortableTheme { get; private set; } = new AdvancedEditorTheme();

		public AdvancedEditorPresenter(IEditorSession session, AdvancedEditorPresenterFlags flags)
		{
			_Flags = flags;
			Focusable = true;
			FocusVisualStyle = null;
			if ((flags & AdvancedEditorPresenterFlags.UseCodeFonts) != 0)
			{
				FontFamily = new FontFamily("Consolas, Courier New");
				FontSize = 13;
			}
			// With ReuseRegularTextBoxColors the system window brushes are used; otherwise the
			// theme's brushes are used.
			if ((flags & AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors) != 0)
			{
				Background = SystemColors.WindowBrush;
				Foreground = SystemColors.WindowTextBrush;
			}
			else
			{
				Background = PortableTheme.Background;
				Foreground = PortableTheme.Foreground;
			}

			// Code editors get the tray with the caret position and the line-ending and indentation choices;
			// text boxes and terminals only the scroll bar.
			if ((flags & (AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors | AdvancedEditorPresenterFlags.EnableTerminalCaretSemantics)) != 0)
				_HorizontalTray = new ScrollBarTray();
			else
				_HorizontalTray = new AuxiliaryControls.HorizontalScrollBarTray(_TrayModel = new AuxiliaryControls.HorizontalScrollBarTray.ModelImpl(this));
			_TextArea = new TextArea(this);
			// The layers are added in the order they stack around the text: the below-selection
			// and selection layers first, then the text, then the overlay and interactive layers,
			// and the scroll bar and tray last.
			Children.Add(_BelowSelectionLayer);
			Children.Add(_SelectionLayer);
			Children.Add(_TextArea);
			Children.Add(_StaticOverlayLayer);
			Children.Add(_InteractiveLayer);
			Children.Add(_VerticalScrollBar);
			Children.Add(TrayControl);
			if ((flags & AdvancedEditorPresenterFlags.HideVerticalScrollBar) != 0)
				ElementHelper.SetVisibility(_VerticalScrollBar, false);

			// Scroll bar moves go through the ScrollOffset setter, which clamps the value and
			// writes it back to the bars. Its equality check ends the round trip.
			_VerticalScrollBar.AdvancedScrollBarScrolled += (s, e) => ScrollOffset = new Vector(_ScrollOffset.X, e.Value);
			_HorizontalTray.ScrollBar.AdvancedScrollBarScrolled += (s, e) => ScrollOffset = new Vector(e.Value, _ScrollOffset.Y);
			// The timer only flips the caret's visibility; ApplyHideCaret decides whether it runs.
			_CaretTimer = CreateDisabledTimer(PortableTheme.CaretBlinkInterval, (s, e) => { _CaretVisible = !_CaretVisible; _TextArea.InvalidateVisual(); });
			// Dropping _Glyphs makes GlyphFactory rebuild the metrics for the new theme on next
			// use.
			ElementHelper.MonitorTheme<AdvancedEditorTheme>(this, theme => { PortableTheme = theme; _Glyphs = null; InvalidateMeasure(); InvalidateVisual(); });

			// The selection source is first in the list, so each layout pass asks it before any
			// custom source.
			_ElementSources.Add(new SelectionLayoutProvider());
			ShowLineNumberBar = true;
			// Session is set last because its setter updates the scroll bars and the layout, which
			// use the text area, the tray and the line number bar created above.
			Session = session;
			// Done at Loaded because ScrollCaretIntoView needs the text area's size, which is 0
			// before the first layout.
			Loaded += (s, e) => ScrollCaretIntoView();
		}

		/// <summary>
		/// AffectsRender makes a new brush re-run OnRender.
		/// </summary>
		public static readonly DependencyProperty BackgroundProperty = Panel.BackgroundProperty.AddOwner(typeof(AdvancedEditorPresenter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty ForegroundProperty = System.Windows.Documents.TextElement.ForegroundProperty.AddOwner(typeof(AdvancedEditorPresenter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
		public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

		public IEditorSession Session
		{
			get => _Session;
			private set
			{
				// The old session is unhooked first, so only the current session drives this
				// control.
				if (_Session != null)
				{
					_Session.Changed -= OnSessionChanged;
					_Session.Caret.SelectionChanged -= OnCaretMoved;
				}
				_Session = value;
				if (value != null)
				{
					value.Changed += OnSessionChanged;
					value.Caret.SelectionChanged += OnCaretMoved;
				}
				// Each session gets its own command target. With a null session Commands is null,
				// and RouteInput skips it.
				_Commands = value == null ? null : new EditorCommandTarget(value, value.Model, this, CreateClipboardAccessor(), null);
				UpdateScrollBars();
				InvalidateEditorLayout();
			}
		}

		// Changes the control didn't make itself (terminal output, undo, caret moves from the outline or from navigation)
		// show on the UI thread; a moved caret is scrolled into view.
		void OnSessionChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() => { UpdateScrollBars(); InvalidateEditorLayout(); }));
		/// <summary>
		/// Deferred so the scroll uses the line count and layout after the change.
		/// </summary>
		void OnCaretMoved(object sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(ScrollCaretIntoView));

		public IEditorSession Document
		{
			get => _Session;
			set => Session = value;
		}

		public EditorCommandTarget Commands => _Commands;

		FrameworkElement TrayControl => ((IDockPanel)_HorizontalTray).Control;

		// The caret position and selection size on the bottom tray.
		void UpdateTray()
		{
			var caret = _Session?.Caret;
			// _TrayModel is only set for the code-editor tray; the plain ScrollBarTray has no
			// coordinates to show.
			if (_TrayModel == null || caret == null)
				return;
			var pos = caret.CaretPosition;
			// Shown 1-based, so (0, 0) is "Ln 1, Col 1". Col counts characters, so a tab counts as
			// one.
			_TrayModel.CurrentCoordinates = pos.Line < 0 ? "" : $"Ln {pos.Line + 1}, Col {pos.CharOffset + 1}";
			var sel = caret.Selection.Normalized();
			if (!sel.IsValid || sel.Start == sel.End)
				_TrayModel.SelectionSize = "";
			else if (sel.Start.Line == sel.End.Line)
				_TrayModel.SelectionSize = $"{sel.End.CharOffset - sel.Start.CharOffset} chars";
			else
				_TrayModel.SelectionSize = $"{sel.End.Line - sel.Start.Line + 1} lines";
		}

		public GlyphMetrics GlyphFactory => _Glyphs ?? (_Glyphs = new GlyphMetrics(this));

		public ITokenColorSource TokenColors { get; set; }

		public bool ShowLineNumberBar
		{
			get => _LineNumberBar != null;
			set
			{
				// Returns when nothing changes, so the bar is never added twice.
				if (value == (_LineNumberBar != null))
					return;
				if (value)
					AddMargin(_LineNumberBar = new LineNumberBar(this));
				else
				{
					// AddMargin put the bar in both _Margins and Children, so it is removed from
					// both.
					_Margins.Remove(_LineNumberBar);
					Children.Remove(_LineNumberBar);
					_LineNumberBar = null;
				}
				InvalidateEditorLayout();
			}
		}

		public bool HideHorizontalScrollBar { get => _HideHorizontalScrollBar; set { _HideHorizontalScrollBar = value; InvalidateMeasure(); InvalidateArrange(); } }

		public bool AutoHideHScrollBar { get; set; }
		public bool AutoHideVScrollBar { get; set; }

		public bool IsSingleLine
		{
			get => _IsSingleLine;
			set
			{
				_IsSingleLine = value;
				InvalidateMeasure();
			}
		}

		public bool HideCaret
		{
			get => _HideCaret;
			set
			{
				_HideCaret = value;
				ApplyHideCaret();
			}
		}

		public void ApplyHideCaret()
		{
			// The caret blinks only while focus is inside the control and the caret is not hidden.
			_CaretTimer.IsEnabled = !_HideCaret && IsKeyboardFocusWithin;
			_TextArea.InvalidateVisual();
		}

		public IPager MidScrollBarOverlay
		{
			get => _MidScrollBarOverlay;
			set => _VerticalScrollBar.MidOverlay = _MidScrollBarOverlay = value;
		}

		public Vector ScrollOffset
		{
			get => _ScrollOffset;
			set
			{
				// X is only kept at 0 or above; Y is kept between 0 and MaxScrollLine. Y stays a
				// double, and drawing truncates it to the first line.
				var v = new Vector(Math.Max(0, value.X), Math.Max(0, Math.Min(value.Y, MaxScrollLine)));
				if (v == _ScrollOffset)
					return;
				_ScrollOffset = v;
				UpdateScrollBars();
				InvalidateEditorLayout();
			}
		}

		// Terminals keep the last line at the bottom; editors can scroll it up to the top.
		public bool EnableTerminalScrollingLimits { get; set; }

		/// <summary>
		/// With 100 lines and 30 visible, a terminal stops at 70 (the last line at the bottom) and
		/// an editor stops at 99 (the last line at the top). An empty document gives 0.
		/// </summary>
		int MaxScrollLine => Math.Max(0, EnableTerminalScrollingLimits ? LineCount - VisibleLineCount : LineCount - 1);

		public PortableKeyModifiers LastKnownKeyModifiers => KeyboardMapper.GetCurrentModifiers();

		public Size TextAreaSize => _TextArea.RenderSize;

		public Cursor TextAreaCursor { get => _TextArea.Cursor; set => _TextArea.Cursor = value; }

		// Raised for every key press and typed text before the editor handles it; a handler that sets Handled stops it.
		public event EventHandler<InputEventArgs> PreviewPortableKeyboardEvent;

		// Raised for the mouse events over the text area in the cells of the visible area (Position: column, row), the way
		// a terminal reports them: KeyActionEventArgs for a button (Kind Pressed/Released/Repeated = left/right/middle,
		// IsRepeat = let go), BasicKeyEventArgs for a move, KeyCodeEventArgs for the wheel (KeyCode = delta). A handler
		// that sets Handled stops the editor's own handling (selection, scrolling).
		public event EventHandler<KeyboardEventArgs> PreviewTerminalMouseEvent;

		bool RaiseTerminalMouseEvent(MouseEventArgs e, Func<TextPosition2, PortableKeyModifiers, KeyboardEventArgs> create)
		{
			if (PreviewTerminalMouseEvent == null)
				return false;
			var p = e.GetPosition(_TextArea);
			// The row is taken from the visible area, without the vertical scroll. With glyph
			// width 8, line height 16, no horizontal scroll and the point (20, 35), the cell is
			// (2, 2).
			var args = create(new TextPosition2((int)((p.X + _ScrollOffset.X) / GlyphFactory.GlyphWidth), (int)(p.Y / LineHeight)), LastKnownKeyModifiers);
			PreviewTerminalMouseEvent(this, args);
			return args.Handled;
		}

		static KeyboardEventArgs.KeyAction ToTerminalButton(MouseButton button) => button == MouseButton.Left ? KeyboardEventArgs.KeyAction.Pressed
			: button == MouseButton.Right ? KeyboardEventArgs.KeyAction.Released : KeyboardEventArgs.KeyAction.Repeated;

		// True for the control that takes its part's keyboard input (a terminal whose command is running).
		public static readonly DependencyProperty IsAutoFocusReceiverProperty = DependencyProperty.Register(nameof(IsAutoFocusReceiver), typeof(bool), typeof(AdvancedEditorPresenter), new PropertyMetadata(false));

		public bool IsAutoFocusReceiver { get => (bool)GetValue(IsAutoFocusReceiverProperty); set => SetValue(IsAutoFocusReceiverProperty, value); }

		// The program's host (theme, background tasks) of the window the control is in.
		internal HostLocator _GUIServiceLocator => new HostLocator(this);

		internal struct HostLocator
		{
			readonly FrameworkElement _Element;
			public HostLocator(FrameworkElement element) { _Element = element; }
			public AppHost FullContext => AppHost.FindHost(_Element, true);
		}

		protected ClipboardAccessor CreateClipboardAccessor() => new ClipboardAccessor(this);

		readonly List<IDisplayable> _Overlays = new List<IDisplayable>();

		// Shows the content's control over the text area (see ActionKind) until the content asks to close.
		public void ShowContentAsOverlay(ActionKind kind, IDisplayable content)
		{
			// A content that is already shown, or whose control is not a UIElement, is ignored.
			if (_Overlays.Contains(content) || !(content.PresentableControl is UIElement control))
				return;
			_Overlays.Add(content);
			Children.Add(control);
			// Unsubscribed in CloseOverlay, which is the only place an overlay is removed.
			content.RequestingClose += CloseOverlay;
			content.OnIsDisplayedChanged(true);
			InvalidateMeasure();
		}

		void CloseOverlay(IDisplayable content, EventArgs e)
		{
			content.RequestingClose -= CloseOverlay;
			_Overlays.Remove(content);
			// PresentableControl must still be the control that was added when the overlay was
			// shown.
			Children.Remove((Visual)content.PresentableControl);
			content.OnIsDisplayedChanged(false);
			InvalidateMeasure();
		}

		public void AddCustomElementSource(ILayoutProvider2 source)
		{
			_ElementSources.Add(source);
			InvalidateEditorLayout();
		}

		public void AddMargin(IDockPanel margin)
		{
			_Margins.Add(margin);
			// ArrangeOverride places margins in this order from the outside in, so the lowest
			// Order is outermost on its edge. List.Sort is not stable, so margins with equal Order
			// may swap.
			_Margins.Sort((a, b) => a.Order.CompareTo(b.Order));
			Children.Add(margin.Control);
			InvalidateEditorLayout();
		}

		public void FocusOnTextArea() => Focus();

		// Tuesday = CRLF, Wednesday = LF, Thursday = tabs, Friday = spaces (HorizontalScrollBarTray's choices).
		public void RequestLineClassChange(Weekday lineClass)
		{
			// The default Weekday is ignored.
			if (lineClass == default(Weekday) || _Session == null)
				return;
			_Session.ConvertWhitespace(lineClass, TabSize);
			InvalidateEditorLayout();
		}

		public int TabSize { get; set; } = 4;

		int LineCount => _Session?.Document?.Depth ?? 0;

		/// <summary>
		/// Lines past the end and entries with null text both read as "".
		/// </summary>
		string GetLineText(int line) => line < LineCount ? _Session.Document.GetEntry(line).Text ?? "" : "";

		/// <summary>
		/// Kept at 1 or more, because pixel positions are divided by it.
		/// </summary>
		int LineHeight => Math.Max(1, GlyphFactory.LineHeight);

		/// <summary>
		/// A partly shown last line counts: 100 px at 16 px per line gives 7.
		/// </summary>
		int VisibleLineCount => (int)Math.Ceiling(_TextArea.RenderSize.Height / LineHeight);

		// The view-line node of a text line: the same object for the same line index, so that the layers can
		// compare the lines of a pass with the lines of the selection.
		LineNode GetLineNode(int line)
		{
			// Nodes are made on demand and kept, so each line index always maps to the same node
			// object.
			while (_LineNodes.Count <= line)
				_LineNodes.Add(new LineNode(_LineNodes.Count));
			return _LineNodes[line];
		}

		/// <summary>
		/// A negative line gives default(EditPosition).
		/// </summary>
		EditPosition ToEditPosition(SourceCoordinates position) => position.Line < 0 ? default(EditPosition) : new EditPosition(GetLineNode(position.Line), null, position.CharOffset);

		// One view line per text line: no wrapping, no progressive layout.
		public IProgressTracker Layout => null;
		public ILayoutProvider Anchor => null;
		public IEnumerable<IProjectNode> Measure(IProjectNode node, int start, int end, bool inclusive) { yield return node; }
		public IEnumerable<IHasSelection> Wrap(IProjectNode node, IHasSelection selection, int start, int end) { yield return selection; }
		public IRangeResolver Locate(EditPosition position) => null;
		/// <summary>
		/// A position whose Line is not one of this control's LineNodes gives Invalid.
		/// </summary>
		public SourceCoordinates ToSource(EditPosition position) => position.Line is LineNode node ? new SourceCoordinates(node.Index, position.Offset) : SourceCoordinates.Invalid;
		public EditPosition ToPosition(SourceCoordinates coordinates) => ToEditPosition(coordinates);

		// Lines (then offsets) from 'to' to 'from': positive when 'from' comes later.
		public int? Distance(EditPosition from, EditPosition to)
		{
			if (!(from.Line is LineNode a) || !(to.Line is LineNode b))
				return null;
			return a.Index != b.Index ? a.Index - b.Index : from.Offset - to.Offset;
		}

		protected virtual void OnTextAreaResized(Size newTextAreaSize)
		{
			UpdateScrollBars();
			InvalidateEditorLayout();
		}

		void UpdateScrollBars()
		{
			_VerticalScrollBar.ViewportSize = _TextArea == null ? 0 : VisibleLineCount;
			_VerticalScrollBar.MaxValue = MaxScrollLine;
			_VerticalScrollBar.Value = _ScrollOffset.Y;
			_HorizontalTray.ScrollBar.ViewportSize = _TextArea?.RenderSize.Width ?? 0;
			// The widest line can scroll until its end reaches the middle of the view. A 1600 px
			// line in an 800 px view gives a maximum of 1200.
			_HorizontalTray.ScrollBar.MaxValue = Math.Max(0, MaxLineWidth() - (_TextArea?.RenderSize.Width ?? 0) / 2);
			_HorizontalTray.ScrollBar.Value = _ScrollOffset.X;
		}

		double MaxLineWidth()
		{
			int max = 0;
			// Tabs count TabSize columns each, the same as when the text is drawn.
			for (int i = 0; i < LineCount; i++)
				max = Math.Max(max, ExpandTabs(GetLineText(i)).Length);
			return max * GlyphFactory.GlyphWidth;
		}

		bool ShowsHorizontalScrollBar => !_HideHorizontalScrollBar && !_IsSingleLine;

		protected override Size MeasureOverride(Size constraint)
		{
			foreach (var m in _Margins)
				m.Control.Measure(constraint);
			_VerticalScrollBar.Measure(constraint);
			TrayControl.Measure(constraint);
			foreach (var o in _Overlays)
				((UIElement)o.PresentableControl).Measure(constraint);
			// A single line is one line height plus 2 px. Unlimited height asks for every line (at
			// least one), and unlimited width asks for 100 px.
			double height = _IsSingleLine ? LineHeight + 2 : (double.IsInfinity(constraint.Height) ? LineHeight * Math.Max(1, LineCount) : constraint.Height);
			return new Size(double.IsInfinity(constraint.Width) ? 100 : constraint.Width, height);
		}

		protected override Size ArrangeOverride(Size size)
		{
			double left = 0, right = size.Width, bottom = size.Height;
			// The vertical bar is hidden by the flag, by single-line mode, or by auto-hide when
			// every line fits.
			bool showV = (_Flags & AdvancedEditorPresenterFlags.HideVerticalScrollBar) == 0 && !_IsSingleLine && !(AutoHideVScrollBar && LineCount <= VisibleLineCount);
			ElementHelper.SetVisibility(_VerticalScrollBar, showV);
			ElementHelper.SetVisibility(TrayControl, ShowsHorizontalScrollBar);
			if (showV)
			{
				// The scroll bar takes the full height at the right edge before anything else is
				// placed.
				right -= _VerticalScrollBar.Width;
				_VerticalScrollBar.Arrange(new Rect(right, 0, _VerticalScrollBar.Width, size.Height));
			}
			if (ShowsHorizontalScrollBar)
			{
				// The tray is at least 14 px high and spans the width left of the vertical bar.
				double h = Math.Max(14, TrayControl.DesiredSize.Height);
				bottom -= h;
				TrayControl.Arrange(new Rect(0, bottom, Math.Max(0, right), h));
			}
			// Side margins narrow the text area and stop above the tray. Margins with another Edge
			// span the width between the side margins placed so far, at the top, and take no space
			// from the text.
			foreach (var m in _Margins)
			{
				double w = m.Control.DesiredSize.Width;
				if (m.Edge == PortableDirection.Right)
				{
					right -= w;
					m.Control.Arrange(new Rect(right, 0, w, Math.Max(0, bottom)));
				}
				else if (m.Edge == PortableDirection.Left)
				{
					m.Control.Arrange(new Rect(left, 0, w, Math.Max(0, bottom)));
					left += w;
				}
				else
					m.Control.Arrange(new Rect(left, 0, Math.Max(0, right - left), m.Control.DesiredSize.Height));
			}

			var oldSize = _TextArea.RenderSize;
			var textRect = new Rect(left, 0, Math.Max(0, right - left), Math.Max(0, bottom));
			// These layers are offset and clipped to the text area rather than arranged; the
			// interactive layer is arranged like the text.
			foreach (var layer in new ElementLayer[] { _BelowSelectionLayer, _SelectionLayer, _StaticOverlayLayer })
			{
				layer.Offset = new Vector(textRect.X, textRect.Y);
				layer.Clip = new RectangleGeometry(new Rect(textRect.Size));
			}
			_TextArea.Arrange(textRect);
			_InteractiveLayer.Arrange(textRect);
			foreach (var o in _Overlays)
			{
				var overlay = (UIElement)o.PresentableControl;
				// Overlays sit at the top right and are never wider than the text area.
				overlay.Arrange(new Rect(Math.Max(textRect.Left, textRect.Right - overlay.DesiredSize.Width), textRect.Top, Math.Min(textRect.Width, overlay.DesiredSize.Width), overlay.DesiredSize.Height));
			}
			// Deferred so that updating the scroll bars and invalidating the layout don't happen
			// during this arrange.
			if (oldSize != textRect.Size)
				Dispatcher.BeginInvoke(new Action(() => OnTextAreaResized(textRect.Size)));
			// Runs after the text area is arranged, so the pass sees its current size.
			RunLayoutPass();
			return size;
		}

		public void InvalidateEditorLayout()
		{
			// Every layout change also refreshes the tray's caret coordinates.
			UpdateTray();
			InvalidateArrange();
			_TextArea?.InvalidateVisual();
		}

		// One layout pass: every element source is asked for an element for every visible line; the new elements go
		// on their layers and the layers drop the elements of older passes.
		void RunLayoutPass()
		{
			// Elements not placed during this pass keep an older generation and are dropped at its
			// end.
			int generation = ++_LayoutGeneration;
			var context = new EditorContext(this);
			var sources = new List<(ILayoutProvider2 source, Rect area)>();
			// Element sources cover the whole text area; a margin's content gets the margin's own
			// area.
			foreach (var s in _ElementSources)
				sources.Add((s, new Rect(_TextArea.RenderSize)));
			foreach (var m in _Margins)
				if (m is IEditorChild child && child.Content != null)
					sources.Add((child.Content, new Rect(m.Control.RenderSize)));

			// With 50 lines, the first shown line at 45 and 10 lines visible, 5 lines are laid
			// out.
			int first = (int)_ScrollOffset.Y, count = Math.Min(VisibleLineCount, Math.Max(0, LineCount - first));
			var adjusters = new List<(ILayoutAdjuster, LineView)>();
			foreach (var (source, area) in sources)
			{
				using (var pass = source.BeginLayoutPass(context))
				{
					// A source may return no pass; using skips Dispose for null.
					if (pass == null)
						continue;
					for (int i = 0; i < count; i++)
					{
						var line = new LineView(this, first + i, new Rect(area.Left, i * LineHeight, area.Width, LineHeight));
						// Elements are keyed by source and line index, so after a scroll the
						// element of a reused index is offered back for a different line.
						_Elements.TryGetValue((source, first + i), out var old);
						var element = pass.CreateLineRelatedElement(line, old?.Presenter);
						if (element == null)
							continue;
						// The host is kept only if the source returned the same element; otherwise
						// a new host is made.
						var host = old != null && old.Presenter == element ? old : new ElementHost(element);
						host.LastLayoutGeneration = generation;
						_Elements[(source, first + i)] = host;
						// Only a new host is added to its store. If the store refuses it, the
						// element is neither measured nor placed this pass.
						if (host != old && element.Destination is ILayerStore store && !store.TryAddElement(host))
							continue;
						element.Measure(line.EntireAreaRelativeToLine.Size);
						element.ArrangeOnLayer(line, new LayerClip(line.Position));
						if (element is ILayoutAdjuster adjuster)
							adjusters.Add((adjuster, line));
					}
				}
			}

			// Final adjustments run after every source has placed its elements on every line.
			foreach (var (adjuster, line) in adjusters)
				adjuster.PerformFinalAdjustments(line);
			// The keys are copied first, because a Dictionary can't be changed while it is
			// enumerated.
			foreach (var key in new List<(ILayoutProvider2, int)>(_Elements.Keys))
				if (_Elements[key].LastLayoutGeneration != generation)
					_Elements.Remove(key);
			foreach (var layer in StoresToRefresh())
				layer.RemoveStaleElements(generation);
		}

		IEnumerable<ILayerStore> StoresToRefresh()
		{
			yield return _BelowSelectionLayer;
			yield return _SelectionLayer;
			yield return _StaticOverlayLayer;
			yield return _InteractiveLayer;
			foreach (var m in _Margins)
				if (m is IEditorChild child && child.Layer is ILayerStore store)
					yield return store;
		}

		// The document view's position under a point of the control.
		public EditPosition PixelCoordinatesToVisualPosition(Point point) => _Session?.Model?.ToPosition(PixelToCoordinates(TranslatePoint(point, _TextArea))) ?? default(EditPosition);

		public SourceCoordinates PixelToCoordinates(Point textAreaPoint)
		{
			int line = Math.Max(0, Math.Min(LineCount - 1, (int)_ScrollOffset.Y + (int)Math.Floor(textAreaPoint.Y / LineHeight)));
			double x = textAreaPoint.X + _ScrollOffset.X;
			// Rounded, so a click on the right half of a glyph goes to the next column.
			int column = Math.Max(0, (int)Math.Round(x / GlyphFactory.GlyphWidth));
			return new SourceCoordinates(line, ColumnToOffset(GetLineText(line), column));
		}

		/// <summary>
		/// Each tab becomes TabSize spaces whatever its position, so with TabSize 4 "\tx" is 5
		/// columns wide.
		/// </summary>
		string ExpandTabs(string text) => text.IndexOf('\t') < 0 ? text : text.Replace("\t", new string(' ', TabSize));

		int OffsetToColumn(string text, int offset)
		{
			int column = 0;
			for (int i = 0; i < Math.Min(offset, text.Length); i++)
				column += text[i] == '\t' ? TabSize : 1;
			// Offsets past the end count one column each: in "ab", offset 5 is column 5.
			return column + Math.Max(0, offset - text.Length);
		}

		int ColumnToOffset(string text, int column)
		{
			int c = 0;
			for (int i = 0; i < text.Length; i++)
			{
				int w = text[i] == '\t' ? TabSize : 1;
				// Picks the nearer character boundary. In "\tab" with TabSize 4, columns 1 and 2
				// give offset 0 and column 3 gives offset 1.
				if (c + w / 2.0 >= column)
					return i;
				c += w;
			}
			// Columns past the end give the end of the line.
			return text.Length;
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			// The caret shows at once on focus, so blinking starts from visible.
			_CaretVisible = true;
			ApplyHideCaret();
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			ApplyHideCaret();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (!e.Handled)
				e.Handled = RouteInput(KeyboardMapper.ToKeyCombination(e));
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			if (!e.Handled && !string.IsNullOrEmpty(e.Text))
				e.Handled = RouteInput(new InputEventArgs.TextInputEventArgs(e.Text));
		}

		// A key or text the control did not receive itself (forwarded from another control), handled as if typed here.
		public bool ProcessSynthesizedEvent(InputEventArgs args) => RouteInput(args);

		bool RouteInput(InputEventArgs args)
		{
			// Order: the completion popup, then the preview handlers, then the single-line check,
			// then the commands.
			if (InterceptForCompletionPopup(args))
				return true;
			PreviewPortableKeyboardEvent?.Invoke(this, args);
			if (args.Handled)
				return true;
			// Left unhandled in single-line mode, so Enter reaches the surrounding controls.
			if (_IsSingleLine && args is InputEventArgs.TextInputEventArgs t && (t.Text == "\r" || t.Text == "\n"))
				return false;
			_Commands?.HandleKeyEvent(args);
			if (args.Handled && _CompletionModel != null)
			{
				_CompletionModel.RefilterCollection();
				// Refiltering can close the popup, which sets _CompletionModel to null, so it is
				// checked again.
				if (_CompletionModel != null && _Session?.Caret != null)
					_CompletionModel.OnCaretMoved(_Session.Caret.CaretPosition);
			}
			if (args.Handled)
			{
				_CaretVisible = true;
				UpdateScrollBars();
				ScrollCaretIntoView();
				InvalidateEditorLayout();
			}
			return args.Handled;
		}

		ICompletionPopupModel _CompletionModel;
		System.Windows.Controls.Primitives.Popup _CompletionPopup;

		// Shows a completion popup below the given position (the caret if none); while it is open, the navigation keys
		// and the typed characters go to its model first, and the model's CloseRequested closes and disposes it.
		public void ShowCompletionPopup(SourceLocation3 location)
		{
			// Only one popup is open at a time; the previous one is closed and its model disposed.
			CloseCompletionPopup();
			var model = location.Document;
			if (model == null)
				return;
			// Without a position the caret is used, and without a caret (0, 0).
			var pos = location.Position ?? _Session?.Caret?.CaretPosition ?? new SourceCoordinates(0, 0);
			_CompletionModel = model;
			// Placed one line below the position's line, measured from the first visible line, at
			// its tab-expanded column minus the horizontal scroll.
			_CompletionPopup = new System.Windows.Controls.Primitives.Popup
			{
				Child = model.Control as UIElement,
				PlacementTarget = _TextArea,
				Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
				HorizontalOffset = OffsetToColumn(GetLineText(pos.Line), pos.CharOffset) * GlyphFactory.GlyphWidth - _ScrollOffset.X,
				VerticalOffset = (pos.Line - (int)_ScrollOffset.Y + 1) * LineHeight,
				StaysOpen = true,
			};
			model.CloseRequested += CloseCompletionPopup;
			_CompletionPopup.IsOpen = true;
		}

		void CloseCompletionPopup()
		{
			var model = _CompletionModel;
			if (model == null)
				return;
			// Cleared before unsubscribing and disposing, so a CloseRequested raised during
			// disposal returns at once.
			_CompletionModel = null;
			model.CloseRequested -= CloseCompletionPopup;
			_CompletionPopup.IsOpen = false;
			_CompletionPopup.Child = null;
			_CompletionPopup = null;
			// The popup owns the model and disposes it when it closes.
			model.Dispose();
		}

		bool InterceptForCompletionPopup(InputEventArgs args)
		{
			var model = _CompletionModel;
			if (model == null)
				return false;
			if (args is InputEventArgs.KeyPressEventArgs key)
			{
				switch (key.Key)
				{
					// The navigation keys reach the model as these KeyCode values; its result
					// decides whether the key is consumed.
					case PortableKeyCode.Up: return model.OnCompletionKeyIntercepted(KeyCode.None);
					case PortableKeyCode.Down: return model.OnCompletionKeyIntercepted(KeyCode.Enter);
					case PortableKeyCode.PageUp: return model.OnCompletionKeyIntercepted(KeyCode.Tab);
					case PortableKeyCode.PageDown: return model.OnCompletionKeyIntercepted(KeyCode.Escape);
					// Tab goes to the model as a typed character.
					case PortableKeyCode.Tab: return model.OnCharacterIntercepted('\t').Ignorable;
					case PortableKeyCode.Escape:
						CloseCompletionPopup();
						return true;
				}
			}
			else if (args is InputEventArgs.TextInputEventArgs text)
			{
				// An earlier character can close the popup, so each character first checks that
				// the same model is still open.
				foreach (var ch in text.Text)
					if (_CompletionModel == model && model.OnCharacterIntercepted(ch).Ignorable)
						return true;
			}
			return false;
		}

		void ScrollCaretIntoView()
		{
			var caret = _Session?.Caret?.CaretPosition ?? SourceCoordinates.Invalid;
			if (caret.Line < 0)
				return;
			var offset = _ScrollOffset;
			if (caret.Line < offset.Y)
				offset.Y = caret.Line;
			else if (caret.Line >= offset.Y + Math.Max(1, VisibleLineCount - 1))
				offset.Y = caret.Line - Math.Max(1, VisibleLineCount - 1) + 1;
			double x = OffsetToColumn(GetLineText(caret.Line), caret.CharOffset) * GlyphFactory.GlyphWidth;
			double width = _TextArea.RenderSize.Width;
			// One glyph width stays free at the right, so the caret remains visible at the end of
			// the line.
			if (x < offset.X)
				offset.X = x;
			else if (width > 0 && x > offset.X + width - GlyphFactory.GlyphWidth)
				offset.X = x - width + GlyphFactory.GlyphWidth;
			ScrollOffset = offset;
		}

		bool _Selecting;

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			if (RaiseTerminalMouseEvent(e, (pos, mods) => new KeyboardEventArgs.KeyActionEventArgs(pos, ToTerminalButton(e.ChangedButton), mods, false)))
				return;
			if (e.ChangedButton != MouseButton.Left || _Session?.Caret == null)
				return;
			var pos = PixelToCoordinates(e.GetPosition(_TextArea));
			var caret = _Session.Caret;
			// Shift-click extends from the current selection start, or from the caret if nothing
			// is selected.
			if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && caret.CaretPosition.Line >= 0)
				caret.Selection = new TextRange2(caret.Selection.IsValid ? caret.Selection.Start : caret.CaretPosition, pos);
			else
				caret.Selection = TextRange2.Invalid;
			caret.CaretPosition = pos;
			_CompletionModel?.OnCaretMoved(pos);
			_Selecting = true;
			// The capture keeps a drag selecting when the mouse leaves the control.
			CaptureMouse();
			InvalidateEditorLayout();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (RaiseTerminalMouseEvent(e, (pos, mods) => new KeyboardEventArgs.BasicKeyEventArgs(pos, mods)))
				return;
			if (!_Selecting || _Session?.Caret == null)
				return;
			var caret = _Session.Caret;
			var pos = PixelToCoordinates(e.GetPosition(_TextArea));
			// With no selection yet, as on the first move after the button press, the caret is the
			// anchor.
			var anchor = caret.Selection.IsValid ? caret.Selection.Start : caret.CaretPosition;
			if (pos != anchor)
				caret.Selection = new TextRange2(anchor, pos);
			else
				caret.Selection = TextRange2.Invalid;
			caret.CaretPosition = pos;
			InvalidateEditorLayout();
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			// The release is always reported and its result ignored; capture is released either
			// way.
			RaiseTerminalMouseEvent(e, (pos, mods) => new KeyboardEventArgs.KeyActionEventArgs(pos, ToTerminalButton(e.ChangedButton), mods, true));
			if (_Selecting)
				ReleaseMouseCapture();
			_Selecting = false;
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			// One wheel notch of 120 scrolls 3 lines; integer division drops steps smaller than
			// 40.
			if (!RaiseTerminalMouseEvent(e, (pos, mods) => new KeyboardEventArgs.KeyCodeEventArgs(pos, mods, e.Delta)))
				ScrollLines(null, -e.Delta / 40);
			// Always handled, so enclosing scroll viewers don't scroll as well.
			e.Handled = true;
		}

		public void ScrollLines(IMessageSender context, int delta)
		{
			ScrollOffset = new Vector(_ScrollOffset.X, _ScrollOffset.Y + delta);
		}

		protected override void OnRender(DrawingContext dc)
		{
			// Only the background is drawn here; the text and caret are drawn by TextArea.
			dc.DrawRectangle(Background, null, new Rect(RenderSize));
		}

		// Draws the text and the caret of the visible lines (the selection is on the selection layer).
		void RenderText(DrawingContext dc, Size size)
		{
			dc.PushClip(new RectangleGeometry(new Rect(size)));
			int first = (int)_ScrollOffset.Y, lineHeight = LineHeight;
			double glyph = GlyphFactory.GlyphWidth;
			var caret = _Session?.Caret;
			var caretPos = caret?.CaretPosition ?? SourceCoordinates.Invalid;
			// A partly shown last line is drawn and then cut off by the clip.
			for (int i = 0; i * lineHeight < size.Height && first + i < LineCount; i++)
			{
				int line = first + i;
				double y = i * lineHeight;
				string text = GetLineText(line);
				// The fractional part of the vertical scroll is not drawn; rows start at the
				// truncated first line.
				double x0 = -_ScrollOffset.X;
				foreach (var (start, end, brush) in ColoredSegments(line, text))
				{
					var shown = ExpandTabs(text.Substring(start, end - start));
					if (shown.Length == 0)
						continue;
					var run = GlyphFactory.GetGlyphRun(shown, out _);
					// The column comes from the whole line, so tabs before the segment shift it
					// correctly.
					dc.PushTransform(new TranslateTransform(x0 + OffsetToColumn(text, start) * glyph, y));
					dc.DrawGlyphRun(brush, run);
					dc.Pop();
				}

				if (line == caretPos.Line && !_HideCaret && _CaretVisible && IsKeyboardFocusWithin)
				{
					double cx = x0 + OffsetToColumn(text, caretPos.CharOffset) * glyph;
					// Terminals draw a block caret one glyph wide; editors draw a 1 px bar.
					if ((_Flags & AdvancedEditorPresenterFlags.EnableTerminalCaretSemantics) != 0)
						dc.DrawRectangle(Foreground, null, new Rect(cx, y, Math.Max(1, glyph), lineHeight));
					else
						dc.DrawRectangle(Foreground, null, new Rect(cx, y, 1, lineHeight));
				}
			}
			dc.Pop();
		}

		readonly Dictionary<Color, Brush> _TokenBrushes = new Dictionary<Color, Brush>();
		int _TokenColorGeneration;

		// The brush of a token: the colour TokenColors gives its kind, or Foreground.
		Brush GetTokenBrush(IEditorHost2 kind)
		{
			var colors = TokenColors;
			if (colors == null || kind == null)
				return Foreground;
			// A new colour generation empties the brush cache.
			if (colors.Generation != _TokenColorGeneration)
			{
				_TokenBrushes.Clear();
				_TokenColorGeneration = colors.Generation;
			}
			var color = colors.GetTokenColor(kind.RawValueForColorMapping);
			if (color == null)
				return Foreground;
			if (!_TokenBrushes.TryGetValue(color.Value, out var brush))
			{
				brush = new SolidColorBrush(color.Value);
				// Frozen brushes can't be changed and are cheaper for WPF to draw.
				brush.Freeze();
				_TokenBrushes[color.Value] = brush;
			}
			return brush;
		}

		// The line split at its tokens (from the session), each part with its brush.
		IEnumerable<(int start, int end, Brush brush)> ColoredSegments(int line, string text)
		{
			int pos = 0;
			while (pos < text.Length)
			{
				var token = _Session.GetTokenAt(new SourceCoordinates(line, pos), ClickKind.Alternate);
				// Stops when the session has no token at or after pos; the rest of the line is
				// drawn with Foreground.
				if (token.End <= pos)
					break;
				int start = Math.Max(pos, token.Start), end = Math.Min(token.End, text.Length);
				if (start > pos)
					yield return (pos, start, Foreground);
				if (end > start)
					yield return (start, end, GetTokenBrush(token.Kind));
				// Advances at least one character, so the loop always ends.
				pos = Math.Max(end, pos + 1);
			}
			if (pos < text.Length)
				yield return (pos, text.Length, Foreground);
		}

		class TextArea : FrameworkElement
		{
			readonly AdvancedEditorPresenter _Owner;
			public TextArea(AdvancedEditorPresenter owner) { _Owner = owner; Cursor = Cursors.IBeam; }
			protected override void OnRender(DrawingContext dc) => _Owner.RenderText(dc, RenderSize);
		}

		// The line a layout pass hands to the element sources; areas are relative to the destination layer.
		class LineView : ILineView
		{
			readonly AdvancedEditorPresenter _Owner;
			readonly Rect _Area;
			public readonly int LineNumber;

			public LineView(AdvancedEditorPresenter owner, int line, Rect area)
			{
				_Owner = owner;
				LineNumber = line;
				_Area = area;
			}

			// Where the line is on the layer; the areas below are relative to it.
			public Rect Position => _Area;
			public Rect InlineAreaRelativeToLine => new Rect(_Area.Size);
			public Rect EntireAreaRelativeToLine => new Rect(_Area.Size);
			public Rect NonWhitespaceTextAreaRelativeToLine
			{
				get
				{
					var text = _Owner.GetLineText(LineNumber);
					// The leading-whitespace width is expanded to columns; the width covers the
					// trimmed text.
					int lead = text.Length - text.TrimStart().Length;
					double x = _Owner.OffsetToColumn(text, lead) * _Owner.GlyphFactory.GlyphWidth - _Owner._ScrollOffset.X;
					return new Rect(x, 0, Math.Max(0, _Owner.ExpandTabs(text.Trim()).Length * _Owner.GlyphFactory.GlyphWidth), _Area.Height);
				}
			}
			public IControlsLayer InteractiveControlsLayer => _Owner._InteractiveLayer;
			public IControlsLayer SelectionHighlightLayer => _Owner._SelectionLayer;
			public IControlsLayer BelowSelectionHighlightLayer => _Owner._BelowSelectionLayer;
			public IControlsLayer StaticOverlayLayer => _Owner._StaticOverlayLayer;
			public SubLineList SubLines => new SubLineList(LineNumber, null);
			public IProjectNode Line => _Owner.GetLineNode(LineNumber);
			public MatchMode ViewMode => MatchMode.None;
			public ILayoutInvalidator Rebuilder => _Owner;

			// Amount: x of the character at 'offset' (int.MaxValue: the end of the line) on the layer.
			public ScrollOffset StructuredPositionToPixels(ITokenRange anchor, int offset)
			{
				var text = _Owner.GetLineText(LineNumber);
				// int.MaxValue stands for the end of the line.
				int column = _Owner.OffsetToColumn(text, offset == int.MaxValue ? text.Length : offset);
				return new ScrollOffset(column * _Owner.GlyphFactory.GlyphWidth - _Owner._ScrollOffset.X, 0, _Owner.LineHeight);
			}
		}

		class LineNode : IProjectNode, IHasCount
		{
			public readonly int Index;
			public int Count => Index;
			public LineNode(int index) { Index = index; }
			public NodeSettings Settings { get; set; }
			/// <summary>
			/// Key is the 1-based line number.
			/// </summary>
			public string Key => (Index + 1).ToString();
			public TokenCategory Source => TokenCategory.None;
			public ItemFlags Kind => ItemFlags.None;
			public IEnumerable<ILineItem> GetItems(bool recursive) => new ILineItem[0];
			public IProjectNode Parent => null;
			public EditPosition Lookup(int index, ClickKind kind) => new EditPosition(this, null, index);
			public override string ToString() => Key;
		}

		// Keeps an element between layout passes; the layers drop it when its generation is old.
		class ElementHost : IInlineHost
		{
			public ElementHost(ILayoutElement presenter) { Presenter = presenter; }
			public int LastLayoutGeneration { get; set; }
			public ILayoutElement Presenter { get; private set; }
			public void DetachFromElement() { }
			public bool EnsureIsAttachedToDestination() => true;
			public bool IsBroken => false;
			public int InlineX { get; set; }
			public int SubLineIfWrapped { get; set; }
			public int InlineWidth { get; set; }
		}

		class EditorContext : IEditorContext
		{
			readonly AdvancedEditorPresenter _Owner;
			public EditorContext(AdvancedEditorPresenter owner) { _Owner = owner; }
			public AdvancedEditorTheme Theme => _Owner.PortableTheme;
			public int AutoScrollDelta => 0;
			public ILayoutEngine View => _Owner;
			public Brush TryGetBrushForTokenType(IEditorHost2 tokenType) => _Owner.GetTokenBrush(tokenType);
			public EditRange SelectionRange
			{
				get
				{
					var selection = _Owner._Session?.Caret?.Selection ?? TextRange2.Invalid;
					// An empty or missing selection gives default(EditRange).
					if (!selection.IsValid || selection.Start == selection.End)
						return default(EditRange);
					return new EditRange(_Owner.ToEditPosition(selection.Start), _Owner.ToEditPosition(selection.End));
				}
			}
		}
	}
}
