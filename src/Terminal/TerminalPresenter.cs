/*
 * Turns an advanced editor presenter into a terminal view. Keyboard, text and mouse input become
 * bytes or key sends that PresenterAdapter passes to the Backend sink. Backend events such as
 * output, command start, command completion and prompt are fed into a PageCache controller, which
 * edits DocumentWrapper buffers that the presenter displays. Drawing is split three ways:
 * DocumentBackend tokenizes each line into foreground color tokens from the cell styles,
 * BackgroundHighlighter paints cell backgrounds, search matches or a highlighted range, and
 * HyperlinkSource overlays clickable link areas. The layout passes read _HighlightedRange and
 * _SearchState, which the command events and DoSearch replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.Terminal;
using ZalmeZa.Editor.Coordinates;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor.Interfaces;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using MeldeTia.Tools;
using ZalmeZa.Tools;
using MeldeTia.Tasks;

namespace GardaTec.Terminal
{
	public class TerminalPresenter : AdvancedEditorPresenter
	{
		readonly PresenterAdapter _Adapter;
		/// <summary>
		/// Palette shared by the constructor, BackgroundHighlighter and ForegroundColorMapper.
		/// Entry 0 of Normal is the default background and entry 7 the default foreground.
		/// </summary>
		readonly TerminalColors _Palette = TerminalColors.PuTTY;
		/// <summary>
		/// Recorded only when ToPortableMouseButton reports Severity3.Medium on mouse-down.
		/// CopyToClipboard uses it to pick a line when there is no usable selection.
		/// </summary>
		Point _LastKnownRightMouseDownPos;
		/// <summary>
		/// When false, PreviewKeyDown leaves every key alone, and keys reach the terminal only
		/// through the portable keyboard event path.
		/// </summary>
		public bool InterceptKeyShortcuts { get; set; } = true;
		/// <summary>
		/// The terminal caret semantics flag is requested from the base editor. Line numbers and
		/// auto-shown scroll bars are turned off below.
		/// </summary>
		public TerminalPresenter() : base(null,
			AdvancedEditorPresenterFlags.UseCodeFonts 
			| AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors
			| AdvancedEditorPresenterFlags.EnableTerminalCaretSemantics)
			
		{
			Background = new SolidColorBrush(TranslateColor(_Palette.Normal[0]));
			Foreground = new SolidColorBrush(TranslateColor(_Palette.Normal[7]));
			AutoHideHScrollBar = AutoHideVScrollBar = true;
			ShowLineNumberBar = false;
			// Foreground colors come from token raw values, which are ColorWithFlag or
			// SpecialTerminalColor. The mapper turns these into palette colors.
			TokenColors = new ForegroundColorMapper(_Palette, this);
			AddCustomElementSource(new BackgroundHighlighter(this));
			AddCustomElementSource(new HyperlinkSource(this));
			// Text and key presses arrive here and are routed to SendTerminalInput or
			// ProcessKeyPress.
			PreviewPortableKeyboardEvent += TerminalPresenter_PreviewPortableKeyboardEvent;
			PreviewTerminalMouseEvent += TerminalPresenter_PreviewTerminalMouseEvent;
			EnableTerminalScrollingLimits = true;
			ElementHelper.AddPreviewKeyDownHandler(this, TerminalPresenter_PreviewKeyDown);
			// The adapter is created last. The input handlers that use _Adapter?. do nothing while
			// it is still null.
			_Adapter = new PresenterAdapter(this);
		}

		/// <summary>
		/// Read when a command completes. If it is null, no summary line or message extraction is
		/// produced for that command.
		/// </summary>
		public static readonly TypedDependencyProperty<ICommandFactory> AnalyzerProperty = PropertyRegistrar<ICommandFactory>.Register2<TerminalPresenter>(nameof(Analyzer), null, RenderOptions2.None);

		/// <summary>
		/// A change of value reaches PresenterAdapter.UpdateBackend through OnPropertyChanged,
		/// which moves the event subscription and the reported size to the new sink.
		/// </summary>
		public static readonly TypedDependencyProperty<IInputSink> BackendProperty = PropertyRegistrar<IInputSink>.Register2<TerminalPresenter>(nameof(Backend), null, RenderOptions2.None);


		public ICommandFactory Analyzer
		{
			get => AnalyzerProperty.GetValue(this);
			set => AnalyzerProperty.SetValue(this, value);
		}

		/// <summary>
		/// Intercepts keys before the editor handles them. In Write mode any combination with Meta
		/// is left unhandled, and in any other mode only Alt+F4 is left unhandled. All other keys
		/// are offered to the terminal.
		/// </summary>
		private void TerminalPresenter_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (InterceptKeyShortcuts)
			{
				var desc = KeyboardMapper.ToKeyCombination(e);
				if (Comparers.ActiveMode == AccessMode.Write)
				{
					if (desc.HasModifier(PortableKeyModifiers.Meta))
						return;
				}
				else if (desc.HasModifier(PortableKeyModifiers.Alt) && desc.Key == PortableKeyCode.F4)
					return;

				// Escape is sent as a raw single byte at Grade.Low and is always marked handled,
				// even when there is no backend.
				if (e.Key == System.Windows.Input.Key.Escape)
				{
					_Adapter?.SendTerminalInput(new byte[] { 27/*0x1B: ESC*/ }, Grade.Low);
					e.Handled = true;
					return;
				}

				// The key counts as handled only if the controller exists and SendKey reports it
				// consumed the key. A missing adapter or controller gives false.
				if (_Adapter?.Controller?.SendKey(desc.Key, false, desc.Modifiers) ?? false)
					e.Handled = true;
			}
		}

		protected override void OnTextAreaResized(Size newTextAreaSize)
		{
			base.OnTextAreaResized(newTextAreaSize);
			// SendTerminalSize also updates the controller's clip region. It tells the backend
			// only when the viewport size differs from the last reported one.
			_Adapter.SendTerminalSize();
		}

		/// <summary>
		/// For a KeyCodeEventArgs on the auto-focus receiver without Alt held, a positive KeyCode
		/// is sent as an Up key and zero or negative as Down. For example, KeyCode 120 becomes Up.
		/// If the controller does not take it, or Alt is held, the event goes to HandleInput
		/// instead.
		/// </summary>
		void TerminalPresenter_PreviewTerminalMouseEvent(object sender, KeyboardEventArgs terminalMouseEventArgs)
		{
			if (terminalMouseEventArgs is KeyboardEventArgs.KeyCodeEventArgs ev && IsAutoFocusReceiver)
			{
				if (!LastKnownKeyModifiers.HasFlag(PortableKeyModifiers.Alt))
				{
					if (_Adapter.Controller?.SendKey(ev.KeyCode > 0 ? PortableKeyCode.Up : PortableKeyCode.Down, false, PortableKeyModifiers.None) ?? false)
					{
						terminalMouseEventArgs.Handled = true;
						return;
					}
				}
			}

			_Adapter.Controller?.HandleInput(terminalMouseEventArgs);
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			// When the button maps to Severity3.Critical, the clipboard text is sent to the
			// backend as UTF-8. Any exception from clipboard access or sending is discarded.
			if (UIElementExtensions.ToPortableMouseButton(e) == Severity3.Critical)
			{
				try
				{
					var text = CreateClipboardAccessor().ClipboardText;
					if (!string.IsNullOrEmpty(text))
						_Adapter.SendTerminalInput(Encoding.UTF8.GetBytes(text), Grade.None);
				}
				catch
				{
				}
			}
			else if (UIElementExtensions.ToPortableMouseButton(e) == Severity3.Medium)
				_LastKnownRightMouseDownPos = e.GetPosition(this);
		}

		void TerminalPresenter_PreviewPortableKeyboardEvent(object sender, InputEventArgs e)
		{
			// Typed text bypasses key mapping entirely and is written as UTF-8 bytes.
			if (e is InputEventArgs.TextInputEventArgs ev)
			{
				_Adapter?.SendTerminalInput(Encoding.UTF8.GetBytes(ev.Text), Grade.None);
				e.Handled = true;
				return;
			}

			if (e is InputEventArgs.KeyPressEventArgs ke && ProcessKeyPress(ke.ToKeyChord()))
				e.Handled = true;
		}

		/// <summary>
		/// Maps a chord to the bytes a terminal expects, and falls back to the controller for
		/// anything it does not map. Tab, Backspace (0x7F) and Return (CR) map with any modifiers.
		/// The Control-only mappings are checked afterwards and can override them; for example,
		/// Ctrl+Return gives LF instead of CR. Ctrl+Tab still sends a tab, because the Control
		/// branch does not touch Tab.
		/// </summary>
		public bool ProcessKeyPress(KeyChord press)
		{
			string prefix = null;
			if (press.Key == PortableKeyCode.Tab)
				prefix = "\t";
			else if (press.Key == PortableKeyCode.Back)
				prefix = "\x7F";
			else if (press.Key == PortableKeyCode.Return)
				prefix = "\r";

			// The test is exact equality, so Ctrl+Shift+A is not turned into a control byte here
			// and goes to SendKey.
			if (press.Modifiers == PortableKeyModifiers.Control)
			{
				// Letters become control codes 1 through 26, which relies on A..Z being contiguous
				// in PortableKeyCode. For Ctrl+C, C minus A is 2, plus 1 gives byte 3.
				if (((int)press.Key) >= (int)PortableKeyCode.A && ((int)press.Key) <= (int)PortableKeyCode.Z)
					prefix = new string((char)(1 + ((int)press.Key - (int)PortableKeyCode.A)), 1);
				else if (press.Key == PortableKeyCode.OemOpenBrackets)
					prefix = "\x1B";
				else if (press.Key == PortableKeyCode.OemCloseBrackets)
					prefix = "\x1D";
				else if (press.Key == PortableKeyCode.OemPipe)
					prefix = "\x1C";
				else if (press.Key == PortableKeyCode.Return)
					prefix = "\n";
			}
			else if (press.Modifiers == (PortableKeyModifiers.Control | PortableKeyModifiers.Shift) && press.Key == PortableKeyCode.D2)
				prefix = "\0";

			// A mapped chord returns true even when the adapter is null and nothing is actually
			// sent.
			if (prefix != null)
			{
				_Adapter?.SendTerminalInput(Encoding.UTF8.GetBytes(prefix), Grade.None);
				return true;
			}

			if (_Adapter?.Controller?.SendKey(press.Key, false, press.Modifiers) ?? false)
				return true;

			return false;
		}

		/// <summary>
		/// Truncates toward zero. Column 10 with a GlyphWidth of 7.5 gives pixel 75.
		/// </summary>
		int ColumnToPixel(int column) => (int)(column * GlyphFactory.GlyphWidth);
		/// <summary>
		/// Fetches the theme's special brush map lazily. If the theme or its colors are not
		/// available it returns null, and the cache stays empty so the next call tries again.
		/// </summary>
		IEnumBrushMap<SpecialTerminalColor> ProvideSpecialBrushes()
		{
			var set = _SpecialBrushes;
			if (set == null)
				_SpecialBrushes = set = _GUIServiceLocator.FullContext?.Theme?.CommonColors?.GetOrAdd<SpecialTerminalColor>();
			return set;
		}
		IEnumBrushMap<SpecialTerminalColor> _SpecialBrushes;

		private static Color TranslateColor(TerminalColor color) => Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);

		/// <summary>
		/// The caret is hidden when the terminal asked to hide it or when this view is not the
		/// auto-focus receiver. It is re-evaluated on both kinds of change.
		/// </summary>
		void ApplyHideCaret()
		{
			HideCaret = _Adapter.HideCursor || !IsAutoFocusReceiver;
		}

		public IInputSink Backend
		{
			get => BackendProperty.GetValue(this);
			set => BackendProperty.SetValue(this, value);
		}
		public ViewSize TerminalSize => _Adapter.Controller.ViewportSize;

		int FirstLineOfLastCommand { get; set; }

		protected override void OnPropertyChanged(DependencyChangedArgs e)
		{
			base.OnPropertyChanged(e);
			// Backend changes move the adapter's subscription. Auto-focus changes only affect
			// caret visibility.
			if (e.Is(BackendProperty))
			{
				_Adapter.UpdateBackend(e.NewValue as IInputSink);
			}
			else if (e.Is(IsAutoFocusReceiverProperty))
			{
				ApplyHideCaret();
			}
		}

		/// <summary>
		/// Raised on a Severity3.Low mouse-up while this view is not the auto-focus receiver, so a
		/// host can move focus elsewhere.
		/// </summary>
		public event EventHandler RedirectFocus;

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (UIElementExtensions.ToPortableMouseButton(e) == Severity3.Low && !IsAutoFocusReceiver)
				RedirectFocus?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Editor language for terminal documents. It has no word extents and no smart indentation,
		/// and its tokenizer turns the per-cell styles held by the IRenderer into colored tokens.
		/// </summary>
		class DocumentBackend : IEditorBehavior, ITokenizer
		{
			readonly TerminalTokenType[] _NormalTokens, _BrightTokens;
			readonly IRenderer _Colors;
			public DocumentBackend(IRenderer colors)
			{
				// Nine token types, indexes 0 through 8, in a normal set and a bright set.
				// MakeToken picks one of them by color index.
				_NormalTokens = Enumerable.Range(0, 9).Select(i => new TerminalTokenType(i, false)).ToArray();
				_BrightTokens = Enumerable.Range(0, 9).Select(b => new TerminalTokenType(b, true)).ToArray();
				_Colors = colors;
			}

			public ITokenizer Tokenizer => this;
			public FlaggedToken CreateTokenizationRequestTemplate() => null;

			public TextRange2 GetWordExtents(SourceCoordinates coord, ConnectionState descriptor) => TextRange2.Invalid;

			public ValueOrMessage<ParametersEditHandler> HandleSmartIndentation(SourceCoordinates coord, string scriptFileName, EditingParameters parameters) => default;

			/// <summary>
			/// The run for the line is looked up by template.Offset. A line annotated with a
			/// TerminalLine becomes one token in its ColorKind. A line with no cells gives null.
			/// Otherwise consecutive cells with the same style merge into one token. For cell
			/// styles AAABB on a 5-character line, this gives tokens covering 0..3 and 3..5.
			/// </summary>
			public IEnumerable<LexToken> TokenizeLine(FlaggedToken template, ref IComparable2 referenceForBreaking)
			{
				var attributes = _Colors.GetRun(template.Offset);
				if (attributes.Annotation is TerminalLine extra)
					return new SingleItemCollection<LexToken>(new LexToken(extra.ColorKind, 0, template.Text.Length, template.Text));

				if (attributes.Cells == null)
					return null;

				var result = new List<LexToken>();
				TerminalScreen.CellStyle current = default;
				int start = 0;
				// Cells beyond the text, or text beyond the cells, are ignored, so tokens never
				// run past either one.
				int count = Math.Min(attributes.Cells.Length, template.Text.Length);

				for (int i = 0; i < count; i++)
				{
					var next = attributes.Cells[i];
					if (i == 0)
						current = next;
					else if (!next.IsSameAs(current))
					{
						var dec = MakeToken(current, start, i - start, template.Text);
						result.Add(dec);
						start = i;
					}
					current = next;
				}
				// Flushes the last run, which the loop only closes when the style changes.
				if (count > 0)
				{
					var dec = MakeToken(current, start, count - start, template.Text);
					result.Add(dec);
				}

				return result.ToArray();
			}

			/// <summary>
			/// With inverse video the background index becomes the text color. Index 0 (the default
			/// color) picks the bright set when inverse and the normal set otherwise.
			/// ForegroundColorMapper shifts the index by one, so index 0 finds no palette entry and
			/// falls back to Background for bright tokens and Foreground for normal ones. This is
			/// how inverse default text is drawn in the background color.
			/// </summary>
			LexToken MakeToken(TerminalScreen.CellStyle style, int start, int count, string text)
			{
				int attrs = style.IsInverse ? style.Background : style.Foreground;
				IEditorHost2 token;
				if(attrs == 0)
					token = style.IsInverse ? _BrightTokens.TryGet(attrs) : _NormalTokens.TryGet(attrs);
				else
					token = style.IsBright ? _BrightTokens.TryGet(attrs) : _NormalTokens.TryGet(attrs);
				return new LexToken(token, start, start + count, text);
			}
		}

		/// <summary>
		/// Connects the PageCache controller to the presenter and the backend. Surface callbacks
		/// from the controller become presenter property changes, input is written to the backend,
		/// and backend events drive the controller. Document access goes through whichever
		/// DocumentWrapper was last activated.
		/// </summary>
		class PresenterAdapter : IEditorSurface, ITerminalSink
		{
			TerminalPresenter _Presenter;
			public readonly PageCache Controller;
			DocumentWrapper _Document;
			IInputSink _Backend;
			private bool _HideCursor;
			public PresenterAdapter(TerminalPresenter presenter)
			{
				_Presenter = presenter;
				// The adapter is both the controller's surface and its connection, so controller
				// output comes back through this object.
				Controller = new PageCache(this) { Connection = this };
				// Cancels any pending message extraction when the view unloads, so its completer
				// does not run later.
				presenter.Unloaded += (s, e) => _ParsingTask?.Cancel();
			}

			/// <summary>
			/// Returns 0 for a zero divisor and otherwise truncates. Height 400 with VerticalEM 16
			/// gives 25 lines; before the first layout a height of 0 gives 0.
			/// </summary>
			int SafeDivide(double x, double y)
			{
				if (y == 0)
					return 0;
				return (int)(x / y);
			}

			public int VisibleLines => SafeDivide(_Presenter.TextAreaSize.Height, _Presenter.GlyphFactory.VerticalEM);
			public int VisibleColumns => SafeDivide(_Presenter.TextAreaSize.Width, _Presenter.GlyphFactory.GlyphWidth);

			/// <summary>
			/// Maps the terminal's top line to the presenter's vertical scroll offset. Setting it
			/// also resets the horizontal offset to 0.
			/// </summary>
			public int LineOffset
			{
				get
				{
					return (int)_Presenter.ScrollOffset.Y;
				}
				set
				{
					_Presenter.ScrollOffset = new Vector(0, value);
				}
			}

			public bool HScrollVisible
			{
				set
				{
					_Presenter.HideHorizontalScrollBar = !value;
				}
			}

			public bool NeedsLineAttributes => false;

			public bool HideCursor
			{
				get => _HideCursor;
				set
				{
					_HideCursor = value;
					_Presenter.ApplyHideCaret();
				}
			}

			public void Beep()
			{
			}

			/// <summary>
			/// Removes the context menu and text-area cursor while the terminal tracks the mouse.
			/// Disposing the result restores the values captured at the start.
			/// </summary>
			public IDisposable BeginTrackingMouse()
			{
				var ctx = _Presenter.ContextMenu;
				var cursor = _Presenter.TextAreaCursor;

				_Presenter.ContextMenu = null;
				_Presenter.TextAreaCursor = null;
				return new ActionDisposable(() =>
				{
					_Presenter.TextAreaCursor = cursor;
					_Presenter.ContextMenu = ctx;
				});
			}

			/// <summary>
			/// Does nothing until a DocumentWrapper has been activated.
			/// </summary>
			public void ClearSelection(bool acrossLines)
			{
				if (_Document == null)
					return;
				_Document.OuterDocument.SelectionSource.Selection = TextRange2.Invalid;
			}

			/// <summary>
			/// The new wrapper is not shown until the controller calls its Activate.
			/// </summary>
			public ITextBuffer CreateEmptyDocument(IRenderer tracker)
			{
				return new DocumentWrapper(this, tracker);
			}

			public void MoveCaret(SourceCoordinates coord)
			{
				if (_Document == null)
					return;
				_Document.OuterDocument.MoveCaret(coord, SyncFlags.None);
			}

			public void OnLineLengthIncreased(int newLength)
			{
			}

			public void RequestForcibleCursorUpdating()
			{
			}

			public void Update(Anchor n)
			{
			}

			/// <summary>
			/// Input is dropped when no backend is attached.
			/// </summary>
			public void SendTerminalInput(byte[] data, Grade inputSource)
			{
				_Backend?.Write(data, inputSource);
			}

			/// <summary>
			/// The clip region follows the viewport on every call. The backend is told only when
			/// the size changed since the last report.
			/// </summary>
			internal void SendTerminalSize()
			{
				var newValue = Controller.ViewportSize;
				Controller.ClipRegion = newValue;
				if (!newValue.Equals(_LastReportedTerminalSize))
				{
					_LastReportedTerminalSize = newValue;
					if (_Backend != null)
						_Backend.TerminalSize = newValue;
				}
			}

			/// <summary>
			/// Detaches from the previous sink before switching. A size already reported (Columns
			/// above 0) is pushed to the new sink at once, so it starts with the current
			/// dimensions.
			/// </summary>
			public void UpdateBackend(IInputSink value)
			{
				if (_Backend != null)
				{
					_Backend.Received -= _Backend_TerminalEvent;
				}
				_Backend = value;
				if (_Backend != null && _LastReportedTerminalSize.Columns > 0)
					_Backend.TerminalSize = _LastReportedTerminalSize;
				if (_Backend != null)
				{
					_Backend.Received += _Backend_TerminalEvent;
				}
			}

			/// <summary>
			/// Placed on a StartedEvent's Tracker and handed back in the matching CompletedEvent.
			/// It carries the document line where the command began and its start info.
			/// </summary>
			class SessionCookie : CommandTracker
			{
				public SessionCookie(int firstLine, CommandStartInfo setup)
				{
					DocLine = firstLine;
					Setup = setup;
				}

				public int DocLine { get; }

				public CommandStartInfo Setup { get; }
			}

			IRunningTask _ParsingTask;
			private ViewSize _LastReportedTerminalSize;

			/// <summary>
			/// Handles each backend event in turn: output is written to the controller, completion
			/// appends a summary line, start loads the command text, and a prompt resets the
			/// controller.
			/// </summary>
			private void _Backend_TerminalEvent(object sender, CommandEvent terminalEvent)
			{
				if (terminalEvent is CommandEvent.OutputEvent output)
					Controller.Write(output.Text);

				if (terminalEvent is CommandEvent.CompletedEvent completed)
				{
					// Completion switches back to buffer 0 before finishing the edit, so the
					// summary lands in the main buffer.
					if (Controller.ActiveBufferIndex != 0)
						Controller.ActiveBufferIndex = 0;
					Controller.FinishEdit();
					if (completed.Tracker is SessionCookie cookie)
					{
						var analyzer = _Presenter.Analyzer;
						if (analyzer != null)
						{
							var kernel = _Presenter._GUIServiceLocator.FullContext;
							if (kernel != null)
							{
								try
								{
									// With a DurationText of "2s" and exit code 1, the message
									// reads "Command exited after 2s with code 1".
									var msg = "Command exited after " + completed.DurationText + " with ";
									if (completed.ExitCode.HasValue)
										msg += $"code {completed.ExitCode}";
									else
										msg += "unknown exit code";

									var tag = new TerminalLine(Controller, cookie.Setup.Shell, completed, msg, cookie.DocLine);
									tag.Renderer = analyzer.CreateCommandAttachment(tag);
									tag.SummaryLineIndex = Controller.AppendLine2(msg, tag);
									// Only one extraction runs at a time. A newer command's
									// completion cancels the previous job.
									_ParsingTask?.Cancel();
									var job = tag.Renderer?.CreateMessageExtractionJob();
									if(job != null)
										_ParsingTask = kernel.Kind.RunBackgroundTaskWithInvokedCompleter<IHelpTopic>(job.RunFromBackgroundThread, (task, fi, exc) =>
                                        {
	                                        foreach (var ann in fi?.Hyperlinks ?? new LineSpan[0])
											{
												var limit = ann.Start + ann.Length;
												// Link ends are clamped to the line's current
												// length, and a missing line gives 0. A link
												// starting at 5 with length 20 on a 12-character
												// line is drawn from 5 to 12.
												limit = Math.Min(limit, _Document.GetLine(ann.LineNumber)?.Length ?? 0);
												_Document.ColorStorage.Draw(ann.LineNumber, ann.Start, limit, ann.Kind);
											}

											var summary = fi?.Summary;
											if (!string.IsNullOrEmpty(summary))
											{
												var suffix = " and produced " + summary;
												tag.Status = fi;
												tag.SummaryLength = summary.Length;
												// The summary sits at the end of msg plus suffix.
												// With msg of length 30 and summary "3 errors", the
												// suffix is 14 + 8 = 22 characters, so SummaryStart
												// is 30 + 22 - 8 = 44, right after " and produced ".
												tag.SummaryStart = msg.Length + suffix.Length - tag.SummaryLength;
												Controller.ReplaceLine(tag.SummaryLineIndex, tag, msg + suffix);
											}
										}, null);
								}
								catch (Exception)
								{
								}
							}
						}
					}
				}
				if (terminalEvent is CommandEvent.StartedEvent se)
				{
					// LoadText returns the line where the command text was placed. That line is
					// stored in the cookie, so the completion can point back to it.
					int currentLine = Controller.LoadText(se.StartInfo.Command);
					_Presenter.FirstLineOfLastCommand = currentLine;
					se.Tracker = new SessionCookie(currentLine, se.StartInfo);
					_Presenter._HighlightedRange = null;
				}

				// A new prompt drops any line highlight and resets the controller.
				if (terminalEvent is CommandEvent.PromptEvent)
				{
					_Presenter._HighlightedRange = null;
					Controller.Reset();
				}
			}

			/// <summary>
			/// Returns a default LineInfo (no cells, no annotation) while no document is active.
			/// </summary>
			public TerminalScreen.LineInfo GetAttributesForDocumentLine(int line) => _Document?.ColorStorage?.GetRun(line) ?? default;

			/// <summary>
			/// Text buffer the controller edits. Every edit goes through ResolveCoordinates with
			/// this wrapper as requestor. OuterDocument is the editor document the presenter
			/// displays once Activate runs.
			/// </summary>
			class DocumentWrapper : ITextBuffer, IEditRequestor
			{
				public readonly IRenderer ColorStorage;
				readonly TextBuffer _InnerDocument;
				public readonly EditorDocument OuterDocument;
				readonly PresenterAdapter _Adapter;
				public DocumentWrapper(PresenterAdapter adapter, IRenderer storage)
				{
					ColorStorage = storage;
					_InnerDocument = new TextBuffer(null);
					OuterDocument = new EditorDocument(null, _InnerDocument, false, null, null)
					{
						Language = new DocumentBackend(storage)
					};
					_Adapter = adapter;
					OuterDocument.AddLineTokenizedListener(new DynamicTagProvider(this, OuterDocument.GetLineHandle(), storage));
				}

				public void Activate()
				{
					_Adapter._Document = this;
					_Adapter._Presenter.Document = OuterDocument;
				}

				public int LineCount => _InnerDocument.Depth;

				/// <summary>
				/// Appends by inserting a newline and the text at the end of the last line. If the
				/// last line is 3 with length 10, the edit is at (3, 10).
				/// </summary>
				public void AppendLine(string text)
				{
					int last = _InnerDocument.Depth - 1;
					int len = _InnerDocument.GetEntry(last).Text.Length;
					_InnerDocument.ResolveCoordinates(this, new[] { new TextEdit2(TextRange2.FromLine(last, len, len), "\n" + text, ComparisonKind.Less) });
				}

				public string GetLine(int index)
				{
					return _InnerDocument.GetEntry(index).Text;
				}

				public void InsertText(SourceCoordinates c, string text)
				{
					_InnerDocument.ResolveCoordinates(this, new[] { new TextEdit2(TextRange2.FromLine(c.Line, c.CharOffset, c.CharOffset), text, ComparisonKind.Less) });
				}

				public void RemoveLines(int firstLine, int count)
				{
					if (count <= 0)
						return;

					int lastLine = firstLine + count;
					if (lastLine > _InnerDocument.Depth)
						lastLine = _InnerDocument.Depth;

					if (lastLine < _InnerDocument.Depth)
						_InnerDocument.ResolveCoordinates(this, new[] { new TextEdit2(new TextRange2(new SourceCoordinates(firstLine, 0), new SourceCoordinates(lastLine, 0)), "", ComparisonKind.Less) });
					else if (firstLine > 0)
						_InnerDocument.ResolveCoordinates(this, new[] { new TextEdit2(new TextRange2(new SourceCoordinates(firstLine - 1, int.MaxValue), new SourceCoordinates(_InnerDocument.Depth - 1, int.MaxValue)), "", ComparisonKind.Less) });
					else
						_InnerDocument.ResolveCoordinates(this, new[] { TextEdit2.ForText("", ComparisonKind.Less) });

				}

				/// <summary>
				/// Out-of-range lines are ignored. A negative oldLength or int.MaxValue replaces
				/// through the end of the line; the sum computed just before would overflow for
				/// int.MaxValue, and it is replaced here.
				/// </summary>
				public void ReplaceLineSubstring(SourceCoordinates c, int oldLength, string newText)
				{
					if (c.Line < 0 || c.Line >= _InnerDocument.Depth)
						return;
					int rightBorder = c.CharOffset + oldLength;
					if (oldLength < 0 || oldLength == int.MaxValue)
						rightBorder = int.MaxValue;
					_InnerDocument.ResolveCoordinates(this,
						new[] { new TextEdit2(TextRange2.FromLine(c.Line, c.CharOffset, rightBorder), newText, ComparisonKind.Less) });
						
				}

				public void ResetContent()
				{
					_InnerDocument.ResolveCoordinates(this, new[] { TextEdit2.ForText("", ComparisonKind.Less) });
				}

				/// <summary>
				/// Adds per-line decorations once the editor tokenizes a line. It also keeps the
				/// search state current for the active document.
				/// </summary>
				class DynamicTagProvider : ITagProvider
				{
					readonly DocumentWrapper _Doc;
					readonly IEditingSession _Augmentations;
					readonly IRenderer _Colors;
					public DynamicTagProvider(DocumentWrapper doc, IEditingSession augmentations, IRenderer colors)
					{
						_Doc = doc;
						_Augmentations = augmentations;
						_Colors = colors;
					}

					public void OnLineTokenized(ScanOperation t)
					{
						// Lines carrying a TerminalLine get a diamond icon at position 0, with the
						// arrow variant when the exit code is 0. They also get the renderer's
						// quick actions at the end of the line.
						var tag = _Colors.GetRun(t.Limit).Annotation as TerminalLine;
						if (tag != null)
						{
							var image = tag.ExitCode == 0 ? CommonVectorGlyph.DiamondIconArrow : CommonVectorGlyph.DiamondIcon;
							t.Dispatch(0, _Augmentations, new ITokenRange[] { new PendingScope(image, ActivationState.Inactive, tag.ColorKind)
							{
								Index = 2
							} });

							var quickActions = tag.Renderer?.QuickActions;
							if (quickActions != null)
								t.Dispatch(int.MaxValue, _Augmentations, new ITokenRange[] { new DocumentScope(quickActions, tag.ColorKind) });
						}
						// Only the wrapper currently shown reports line changes, so edits to other
						// buffers do not disturb search results.
						if (_Doc._Adapter._Document == _Doc)
							_Doc._Adapter._Presenter._SearchState?.OnLineChanged(t.Limit, _Doc.GetLine(t.Limit));
					}
				}
			}

			public void GoToLine(int line)
			{
				_Document.OuterDocument.MoveCaret(new SourceCoordinates(line, 0), SyncFlags.Read);
			}

			/// <summary>
			/// Scans from StartingLine to the last line of the active document. With no document it
			/// returns an empty array.
			/// </summary>
			internal MatchedLine[] FindMatchingLines(SearchRequest request)
			{
				var items = new List<MatchedLine>();
				DocumentWrapper doc = _Document;
				if (doc != null)
				{
					for (int l = request.StartingLine; l < doc.LineCount; l++)
					{
						if (request.MatchesDocumentLine(_Document.GetLine(l)))
							items.Add(new MatchedLine { LineNumber = l });
					}
				}
				return items.ToArray();
			}

			public string GetLineText(int line) => _Document.GetLine(line);

			public LogicalOverlayAdapter<T> MakeAdapterForLogicalNumberBasedOverlay<T>(ILogicalNumberModel<T> original) where T: struct, Enum => _Document.OuterDocument.GetDataChannelFor<T>(original);
		}

		/// <summary>
		/// Holds one search: it owns the results overlay, the scroll-bar markers, a set of matching
		/// lines and a sorted array of them. The array is set to null when the set changes and
		/// rebuilt on the next Step or GetHighlightBlocks. Dispose removes the markers and closes
		/// the overlay.
		/// </summary>
		class SearchState : IDisposable, ILogicalNumberModel<SpecialTerminalColor>, IHighlighter<SpecialTerminalColor>
		{
			TerminalPresenter _Presenter;
			TerminalSearchResultsOverlay.ModelImpl _Overlay;
			public readonly SearchRequest Request;
			int[] _MatchedLinesInOrder;
			readonly HashSet<int> _MatchedLineSet;
			int _CurrentIndex = -1;

			public SearchState(TerminalPresenter presenter, SearchRequest request)
			{
				_Presenter = presenter;
				_Overlay = new TerminalSearchResultsOverlay.ModelImpl();
				_Overlay.HandleCommand += _Overlay_HandleCommand;
				_Presenter.ShowContentAsOverlay(ActionKind.None, _Overlay);
				presenter.ProvideSpecialBrushes();
				_Presenter.MidScrollBarOverlay = ScrollMarkers.CreateMarkers<SpecialTerminalColor>(_Presenter._Adapter.MakeAdapterForLogicalNumberBasedOverlay<SpecialTerminalColor>(this), presenter._GUIServiceLocator.FullContext?.Theme?.CommonColors);
				Request = request;
				_MatchedLinesInOrder = _Presenter._Adapter.FindMatchingLines(Request).ArraySelect(m => m.LineNumber);
				_MatchedLineSet = DataExtensions.ToHashSet(_MatchedLinesInOrder, null);
			}

			/// <summary>
			/// Close clears the backend's search string and then calls DoSearch. The new empty
			/// request no longer equals this one, so DoSearch disposes this state.
			/// </summary>
			void _Overlay_HandleCommand(object sender, SearchCommandEventArgs e)
			{
				switch (e.Command)
				{
					case SearchCommandEventArgs.SearchCommand.Up:
						_Presenter.DoSearch(true);
						break;
					case SearchCommandEventArgs.SearchCommand.Down:
						_Presenter.DoSearch(false);
						break;
					case SearchCommandEventArgs.SearchCommand.Close:
						_Presenter.Backend.SearchString = null;
						_Presenter.DoSearch(false);
						break;
				}
			}

			public void Dispose()
			{
				_Presenter.MidScrollBarOverlay = null;
				_Overlay.Close();
			}

			public int Generation { get; private set; }

			/// <summary>
			/// Moves through the matches with wrap-around and returns the line number, or -1 when
			/// there are none. The first call starts at the last match when backwards and at the
			/// first otherwise. With 3 matches at index 2, stepping forward wraps to index 0 and
			/// shows "1/3 matches".
			/// </summary>
			public int Step(bool backwards)
			{
				if (_MatchedLinesInOrder == null)
					_MatchedLinesInOrder = _MatchedLineSet.OrderBy(l => l).ToArray();

				if (DataExtensions.IsNullOrEmpty(_MatchedLinesInOrder))
				{
					_Overlay.NavigationText = "No matches";
					return -1;
				}

				if (_CurrentIndex < 0)
					_CurrentIndex = backwards ? _MatchedLinesInOrder.Length - 1 : 0;
				else
				{
					int next = _CurrentIndex + (backwards ? -1 : 1);
					if (next >= _MatchedLinesInOrder.Length)
						next = 0;
					if (next < 0)
						next = _MatchedLinesInOrder.Length - 1;
					_CurrentIndex = next;
				}

				_Overlay.NavigationText = $"{_CurrentIndex + 1}/{_MatchedLinesInOrder.Length} matches";
				return _MatchedLinesInOrder[_CurrentIndex];
			}

			public bool TryGetMatchesForLine(int line, out TextGroup.CharRange[] matches)
			{
				if (!_MatchedLineSet.Contains(line))
				{
					matches = null;
					return false;
				}

				matches = Request.FindMatchedRanges(_Presenter._Adapter.GetLineText(line));
				return true;
			}

			/// <summary>
			/// The set is touched only when the line's match status actually changes. The overlay
			/// then shows just a total, because the position in the order is no longer known.
			/// </summary>
			public void OnLineChanged(int line, string text)
			{
				bool matches = Request.MatchesDocumentLine(text);
				if (matches == _MatchedLineSet.Contains(line))
					return;

				if (matches)
					_MatchedLineSet.Add(line);
				else
					_MatchedLineSet.Remove(line);

				_MatchedLinesInOrder = null;
				_Overlay.NavigationText = $"{_MatchedLineSet.Count} matches";
			}

			public IEnumerable<EnumRange<SpecialTerminalColor>> GetHighlightBlocks()
			{
				if (_MatchedLinesInOrder == null)
					_MatchedLinesInOrder = _MatchedLineSet.OrderBy(l => l).ToArray();

				return _MatchedLinesInOrder.Select(l => new EnumRange<SpecialTerminalColor>(SpecialTerminalColor.SearchMatch, l, 1));
			}
		}

		/// <summary>
		/// Case-insensitive ordinal search. DoSearch compares requests by value to decide whether
		/// to keep the current SearchState.
		/// </summary>
		struct SearchRequest
		{
			public readonly string SearchString;
			public readonly int StartingLine;
			public StringComparison Comparison;
			public SearchRequest(string searchString, int startingLine)
			{
				Comparison = StringComparison.OrdinalIgnoreCase;
				SearchString = searchString;
				StartingLine = startingLine;
			}

			public bool MatchesDocumentLine(string line)
			{
				if (line == null || string.IsNullOrEmpty(SearchString))
					return false;
				if (line.IndexOf(SearchString, Comparison) >= 0)
					return true;
				return false;
			}

			/// <summary>
			/// Matches do not overlap, because the scan resumes after each hit. Searching "aa" in
			/// "aaa" finds only the range at 0.
			/// </summary>
			public TextGroup.CharRange[] FindMatchedRanges(string lineText)
			{
				if (string.IsNullOrEmpty(lineText) || string.IsNullOrEmpty(SearchString))
					return new TextGroup.CharRange[0];
				var matches = new List<TextGroup.CharRange>();
				int pos = 0;
				while ((pos = lineText.IndexOf(SearchString, pos, Comparison)) >= 0)
				{
					matches.Add(new TextGroup.CharRange(pos, SearchString.Length, 0));
					pos += SearchString.Length;
				}
				return matches.ToArray();
			}
		}

		struct MatchedLine
		{
			public int LineNumber;
		}

		/// <summary>
		/// Set by HighlightLineRange and cleared on command start and on prompt. For the lines it
		/// covers, BackgroundHighlighter paints it in place of search and cell colors.
		/// </summary>
		LineEventArgs _HighlightedRange;
		SearchState _SearchState;

		public void HighlightLineRange(LineEventArgs selection)
		{
			_HighlightedRange = selection;
			if (selection != null)
				_Adapter.GoToLine(selection.Lines.First);
		}

		/// <summary>
		/// Copies the selection when one is valid, non-empty and wholeLine is false. Otherwise it
		/// copies the whole line under the last recorded Severity3.Medium mouse-down position.
		/// </summary>
		public void CopyToClipboard(bool wholeLine)
		{
			string text;
			TextRange2 selection;
			if (!wholeLine && !(selection = Document.Caret.Selection).IsEmpty && selection.IsValid)
				text = TextExtensions.GetTextInRange(Document.Document, selection);
			else
			{
				var loc = PixelCoordinatesToVisualPosition(_LastKnownRightMouseDownPos);
				int line = Document.Model.ToSource(loc).Line;
				text = Document.Document.GetEntry(line).Text;
			}
			new ClipboardAccessor(this).ClipboardText = text;
		}

		/// <summary>
		/// The search string is read from the Backend each time. A changed string discards the
		/// current state and builds a new one. An empty or null string leaves no state, so the
		/// overlay and markers are removed.
		/// </summary>
		public void DoSearch(bool backwards)
		{
			string searchString = Backend?.SearchString;
			var request = new SearchRequest(searchString, 0);
			if (_SearchState != null && !_SearchState.Request.Equals(request))
				ActionDisposable.Dispose(ref _SearchState);

			if (!string.IsNullOrEmpty(searchString))
			{
				if (_SearchState == null)
					_SearchState = new SearchState(this, request);

				int line = _SearchState.Step(backwards);
				if (line >= 0)
					Document.Caret.MoveCaret(new SourceCoordinates(line, 0), SyncFlags.Read);
			}
		}

		/// <summary>
		/// Places clickable link areas over lines. A command summary link is drawn if the line has
		/// one; otherwise the first run of cells with a valid link target is used.
		/// </summary>
		class HyperlinkSource : ILayoutProvider2
		{
			TerminalPresenter _Presenter;

			public HyperlinkSource(TerminalPresenter presenter)
			{
				_Presenter = presenter;
			}

			public ILayoutPassSession BeginLayoutPass(IEditorContext ctx)
			{
				return new LayoutPass(this, _Presenter, ctx);
			}

			class LayoutPass : ILayoutPassSession, IDisposable
			{
				HyperlinkSource _HyperlinkSource;
				TerminalPresenter _Presenter;
				IEditorContext _Ctx;

				public LayoutPass(HyperlinkSource hyperlinkSource, TerminalPresenter presenter, IEditorContext ctx)
				{
					_HyperlinkSource = hyperlinkSource;
					_Presenter = presenter;
					_Ctx = ctx;
				}

				public ReadyState Pass => ReadyState.Ready;

				/// <summary>
				/// Only one link per line gets an element: either the summary or the first
				/// hyperlink run.
				/// </summary>
				public ILayoutElement CreateLineRelatedElement(ILineView line, ILayoutElement existingElement)
				{
					if (!(line.Line is IHasCount mapped))
						return null;

					var attrs = _Presenter._Adapter.GetAttributesForDocumentLine(mapped.Count);
					if (attrs.Annotation is TerminalLine tag && tag.SummaryLength > 0)
					{
						return ProvideLinkPresenter(line, existingElement, new LinkSegment(tag.SummaryStart, tag.SummaryStart + tag.SummaryLength)
						{ Action = tag.Renderer.OnLinkClicked }, tag.ColorKind?.RawValueForColorMapping);
					}

					if (attrs.Cells == null)
						return null;

					int firstHyperlinkPos = -1;
					for (int i = 0; i < attrs.Cells.Length; i++)
					{
						if (attrs.Cells[i].Link.Target?.IsValid ?? false)
						{
							firstHyperlinkPos = i;
							break;
						}
					}
					if (firstHyperlinkPos == -1)
						return null;

					int current = firstHyperlinkPos + 1;
					// The run continues while cells hold the same target object, compared by
					// reference. Cells 4 through 9 sharing a target give the segment 4..10.
					while (current < attrs.Cells.Length && attrs.Cells[current].Link.Target == attrs.Cells[firstHyperlinkPos].Link.Target)
						current++;
					return ProvideLinkPresenter(line, existingElement, new LinkSegment(firstHyperlinkPos, current)
					{ Link = attrs.Cells[firstHyperlinkPos].Link.Target }, null);
				}

				/// <summary>
				/// Converts the segment's columns to pixels through the line view. An existing
				/// element with identical bounds is reused. Otherwise a new clickable element is
				/// drawn in the token color, or in Foreground when no color maps, and clicking it
				/// invokes both the Action and the Link when set.
				/// </summary>
				ILayoutElement ProvideLinkPresenter(ILineView line, ILayoutElement existingElement, LinkSegment seg, object rawTokenValue)
				{
					var selectorAnnotation = seg;
					var start = line.Line.Lookup(selectorAnnotation.Start, ClickKind.Default);
					int startX = (int)line.StructuredPositionToPixels(start.Anchor, start.Offset).X;

					var end = line.Line.Lookup(selectorAnnotation.Limit, ClickKind.Default);
					int endX = (int)line.StructuredPositionToPixels(end.Anchor, end.Offset).X;

					Rect lineBounds = line.InlineAreaRelativeToLine;
					var currentLinkArea = new Rect(startX, lineBounds.Top, endX - startX, lineBounds.Height);

					if (existingElement is LayerElement<SeparatorLine> el
						&& el.Control is SeparatorLine existingPresenter
						&& existingPresenter.Bounds == currentLinkArea)
					{
						return existingElement;
					}

					var color = _Presenter.TokenColors.GetTokenColor(rawTokenValue);

					Brush brush;
					if (color != null)
						brush = new SolidColorBrush(color.Value);
					else
						brush = _Presenter.Foreground;

					var presenter = new SeparatorLine(currentLinkArea, brush, (s, e) =>
					{
						selectorAnnotation.Action?.Invoke();
						selectorAnnotation.Link?.Invoke();
					});
					return new LayerElement<SeparatorLine>(line.InteractiveControlsLayer, presenter, Severity.Warning);
				}

				struct LinkSegment
				{
					public int Start, Limit;
					public TerminalScreen.ILinkAction Link;
					public Action Action;

					public LinkSegment(int start, int limit) : this()
					{
						Start = start;
						Limit = limit;
					}
				}
				public void Dispose()
				{
				}
			}
		}

		/// <summary>
		/// Paints backgrounds from the same palette as the text, with one brush per normal and
		/// bright entry.
		/// </summary>
		class BackgroundHighlighter : ILayoutProvider2
		{
			TerminalPresenter _Presenter;
			SolidColorBrush[] _NormalBrushes, _BrightBrushes;
			public BackgroundHighlighter(TerminalPresenter presenter)
			{
				_Presenter = presenter;
				_NormalBrushes = _Presenter._Palette.Normal.Select(a => new SolidColorBrush(TranslateColor(a))).ToArray();
				_BrightBrushes = _Presenter._Palette.Bright.Select(b => new SolidColorBrush(TranslateColor(b))).ToArray();
			}

			/// <summary>
			/// Inverse video uses the foreground index. Index minus one selects a normal brush, so
			/// index 0 (the default color) finds none and falls back to Background, or to
			/// Foreground when inverse.
			/// </summary>
			private Brush LocateBackgroundBrush(TerminalScreen.CellStyle style)
			{
				int index = style.IsInverse ? style.Foreground : style.Background;

				return _NormalBrushes.TryGet(index - 1) ?? GetDefaultBrush(style.IsInverse);
			}

			Brush GetDefaultBrush(bool isBackground)
			{
				if (!isBackground)
					return _Presenter.Background;
				else
					return _Presenter.Foreground;
			}
			public ILayoutPassSession BeginLayoutPass(IEditorContext ctx)
			{
				return new LayoutPass(this, _Presenter, ctx);
			}

			class LayoutPass : ILayoutPassSession, IDisposable
			{
				BackgroundHighlighter _Highlighter;
				TerminalPresenter _Presenter;
				IEditorContext _Ctx;

				public LayoutPass(BackgroundHighlighter highlighter, TerminalPresenter presenter, IEditorContext ctx)
				{
					_Highlighter = highlighter;
					_Presenter = presenter;
					_Ctx = ctx;
				}

				public ReadyState Pass => ReadyState.Ready;

				/// <summary>
				/// Priority per line: a highlighted range fills the whole width, then search
				/// matches are painted, and otherwise the cell backgrounds are drawn. On a line
				/// with search matches, only the match spans are painted and the cell background
				/// colors are left out.
				/// </summary>
				public ILayoutElement CreateLineRelatedElement(ILineView line, ILayoutElement existingElement)
				{
					if (!(line.Line is IHasCount mapped))
						return null;

					List<HighlightPresenter.HighlightSegmentElement.HighlightSpan> instructions = new List<HighlightPresenter.HighlightSegmentElement.HighlightSpan>();

					if (_Presenter._HighlightedRange?.HasLine(mapped.Count) == true && _Presenter._GUIServiceLocator.FullContext != null)
					{
						var semantic = _Presenter.ProvideSpecialBrushes();
						instructions.Add(new HighlightPresenter.HighlightSegmentElement.HighlightSpan(0, (int)line.EntireAreaRelativeToLine.Width, semantic?.GetBrush(SpecialTerminalColor.HighlightedMessage)));
					}
					else
					{
						var m = _Presenter._SearchState;
						if (m != null && m.TryGetMatchesForLine(mapped.Count, out var matches))
						{
							foreach (var match in matches.EnsureNotNull())
							{
								int start = _Presenter.ColumnToPixel(match.Start);
								int end = _Presenter.ColumnToPixel(match.Start + match.Length);
								var semantic = _Presenter.ProvideSpecialBrushes();
								instructions.Add(new HighlightPresenter.HighlightSegmentElement.HighlightSpan(start, end, semantic?.GetBrush(SpecialTerminalColor.SearchMatch)));
							}
						}
						else
						{
							var attrs = _Presenter._Adapter.GetAttributesForDocumentLine(mapped.Count);
							if (attrs.Cells == null)
								return null;

							TerminalScreen.CellStyle lastAttrs = default;
							int start = 0;
							int count = attrs.Cells.Length;
							for (int i = 0; i < count; i++)
							{
								TerminalScreen.CellStyle next = attrs.Cells[i];
								// Emits a span each time the style changes. For styles AAB in
								// 8-pixel glyphs, this gives spans 0..16 and 16..24.
								if (i != 0 && !next.IsSameAs(lastAttrs))
								{
									int startPixel = _Presenter.ColumnToPixel(start);
									int endPixel = _Presenter.ColumnToPixel(i);
									instructions.Add(new HighlightPresenter.HighlightSegmentElement.HighlightSpan(startPixel, endPixel, _Highlighter.LocateBackgroundBrush(lastAttrs)));
									start = i;
								}
								lastAttrs = next;
							}

							if (count > 0)
							{
								int startPixel = _Presenter.ColumnToPixel(start);
								int endPixel = _Presenter.ColumnToPixel(count);
								instructions.Add(new HighlightPresenter.HighlightSegmentElement.HighlightSpan(startPixel, endPixel, _Highlighter.LocateBackgroundBrush(lastAttrs)));
							}
						}
					}

					// The existing element is kept when its spans and bounds are unchanged.
					// Otherwise a new one is drawn, and a line with no spans gets no element.
					if (instructions.Count > 0)
					{
						var inlineArea = line.InlineAreaRelativeToLine;
						if (!(existingElement is HighlightPresenter.HighlightSegmentElement p)
							|| !p.Spans.SequenceEqual(instructions)
							|| !p.BoundsMatch(inlineArea))
						{
							return new HighlightPresenter.HighlightSegmentElement(line.BelowSelectionHighlightLayer, inlineArea, instructions, false);
						}
						else
							return existingElement;
					}
					return null;
				}

				public void Dispose()
				{
				}
			}
		}

		/// <summary>
		/// Resolves token raw values to colors. ColorWithFlag uses the palette with the index
		/// shifted down by one and falls back to the presenter's brushes. SpecialTerminalColor uses
		/// the theme's special brushes.
		/// </summary>
		class ForegroundColorMapper : ITokenColorSource
		{
			TerminalColors _Palette;
			readonly TerminalPresenter _Presenter;

			public ForegroundColorMapper(TerminalColors palette, TerminalPresenter presenter)
			{
				_Palette = palette;
				_Presenter = presenter;
			}

			/// <summary>
			/// A constant generation, so colors mapped once are not refreshed later.
			/// </summary>
			public int Generation => 1;

			public Color? GetTokenColor(object rawValueForColorMapping)
			{
				if (rawValueForColorMapping is ColorWithFlag color)
				{
					var palette = color.Bright ? _Palette.Bright : _Palette.Normal;
					if (palette.TryGet2(color.Index - 1) is TerminalColor index1)
						return TranslateColor(index1);
					if ((color.Bright ? _Presenter.Background : _Presenter.Foreground) is SolidColorBrush brush)
						return brush.Color;
				}
				else if (rawValueForColorMapping is SpecialTerminalColor stc)
				{
					var brush = _Presenter.ProvideSpecialBrushes()?.GetBrush(stc) as SolidColorBrush;
					if (brush != null)
						return brush.Color;
				}
				return null;
			}
		}


		struct ColorWithFlag
		{
			public readonly bool Bright;
			public readonly int Index;
			public ColorWithFlag(bool bright, int index)
			{
				Bright = bright;
				Index = index;
			}
		}

		/// <summary>
		/// Token type shared by all tokens of one palette index and brightness. Its raw value feeds
		/// ForegroundColorMapper.
		/// </summary>
		class TerminalTokenType : IEditorHost2
		{
			public TerminalTokenType(int index, bool bright) => (Index, Bright) = (index, bright);
			public readonly int Index;
			public readonly bool Bright;

			public LayoutFlags Flags => LayoutFlags.None;

			public object RawValueForColorMapping => new ColorWithFlag(Bright, Index);

			public object PresenterCache { get; set; }
		}
	}
}
