/*
 * Wraps a TextBox (textBox) and a completion popup (completionPopup) and runs completion sessions
 * over its text. A session starts on Ctrl+Space or on a single typed character. An
 * IFragmentParser, found as a resource under CompletionProviderKey, parses the text and caret into
 * an ICompletionProvider, which is stored in Controller.CompletionSession. Later text and caret
 * changes go through HandleTextEvent, which calls the session's Complete and, from the returned
 * state, updates the popup, commits, restarts or cancels. A commit applies the selected suggestion
 * to the text, clears the session, closes the popup and raises SuggestionCommitted.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for SmartTextBox.xaml
	/// </summary>
	public partial class SmartTextBox : UserControl
	{
		/// <summary>
		/// Binds two-way by default, so a bound source receives edits without setting a binding
		/// mode.
		/// </summary>
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register("Text", typeof(string), typeof(SmartTextBox), new FrameworkPropertyMetadata((string)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public static readonly DependencyProperty CompletionProviderKeyProperty =
			DependencyProperty.Register("CompletionProviderKey", typeof(string), typeof(SmartTextBox), new PropertyMetadata(DefaultKeys.CompletionProviderKey));

		public static readonly DependencyProperty CompletionProviderContextProperty =
			DependencyProperty.Register("CompletionProviderContext", typeof(CompletionContext), typeof(SmartTextBox), new PropertyMetadata(null));

		public static readonly DependencyProperty SuggestionTemplateProperty =
				DependencyProperty.Register("SuggestionTemplate", typeof(DataTemplate), typeof(SmartTextBox), new PropertyMetadata(null));

		public static readonly DependencyProperty CompletionPopupStyleProperty =
			DependencyProperty.Register("CompletionPopupStyle", typeof(Style), typeof(SmartTextBox), new PropertyMetadata(null));

		/// <summary>
		/// A plain CLR property, so it cannot be bound or styled. The placement callback puts the
		/// popup above the text box for Top and below it for any other value.
		/// </summary>
		public VerticalAlignment PopupAlignment { get; set; } = VerticalAlignment.Bottom;

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		/// <summary>
		/// There is one instance per control, and replacing its session raises PropertyChanged so
		/// bindings see sessions start and end.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public string CompletionProviderKey
		{
			get { return (string)GetValue(CompletionProviderKeyProperty); }
			set { SetValue(CompletionProviderKeyProperty, value); }
		}

		public CompletionContext CompletionProviderContext
		{
			get { return (CompletionContext)GetValue(CompletionProviderContextProperty); }
			set { SetValue(CompletionProviderContextProperty, value); }
		}

		public DataTemplate SuggestionTemplate
		{
			get { return (DataTemplate)GetValue(SuggestionTemplateProperty); }
			set { SetValue(SuggestionTemplateProperty, value); }
		}

		public Style CompletionPopupStyle
		{
			get { return (Style)GetValue(CompletionPopupStyleProperty); }
			set { SetValue(CompletionPopupStyleProperty, value); }
		}

		public bool AcceptsReturn
		{
			get { return (bool)GetValue(AcceptsReturnProperty); }
			set { SetValue(AcceptsReturnProperty, value); }
		}

		public VerticalAlignment VerticalTextAlignment
		{
			get { return (VerticalAlignment)GetValue(VerticalTextAlignmentProperty); }
			set { SetValue(VerticalTextAlignmentProperty, value); }
		}

		public TextWrapping TextWrapping
		{
			get { return (TextWrapping)GetValue(TextWrappingProperty); }
			set { SetValue(TextWrappingProperty, value); }
		}

		public ScrollBarVisibility VerticalScrollBarVisibility
		{
			get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
			set { SetValue(VerticalScrollBarVisibilityProperty, value); }
		}

		public static readonly DependencyProperty AcceptsReturnProperty =
			DependencyProperty.Register("AcceptsReturn", typeof(bool), typeof(SmartTextBox), new PropertyMetadata(false));

		public static readonly DependencyProperty VerticalTextAlignmentProperty =
			DependencyProperty.Register("VerticalTextAlignment", typeof(VerticalAlignment), typeof(SmartTextBox), new PropertyMetadata(VerticalAlignment.Center));

		public static readonly DependencyProperty TextWrappingProperty =
			DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(SmartTextBox), new PropertyMetadata(TextWrapping.NoWrap));

		public static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
			DependencyProperty.Register("VerticalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(SmartTextBox), new PropertyMetadata(ScrollBarVisibility.Hidden));

		/// <summary>
		/// The caret index last passed to Complete, which lets HandleTextEvent skip selection
		/// events that did not move the caret.
		/// </summary>
		int _LastReportedCursorPosition;
		/// <summary>
		/// The caret index the parser leaves behind; the popup is aligned horizontally to this
		/// character.
		/// </summary>
		int _AnchorCursorPosition;
		/// <summary>
		/// Non-null only while completionPopup.Show runs, so that CompletionPopup_Closed leaves the
		/// session alone if the popup closes during Show.
		/// </summary>
		ICompletionProvider _InitializedSession;

		public class ControllerImpl : INotifyPropertyChanged
		{
			ICompletionProvider _CompletionSession;

			public event PropertyChangedEventHandler PropertyChanged;

			void OnPropertyChanged(String name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			public ICompletionProvider CompletionSession
			{ get { return _CompletionSession; } set { _CompletionSession = value; OnPropertyChanged(nameof(CompletionSession)); } }
		}

		public SmartTextBox()
		{
			InitializeComponent();
			// WPF calls this callback when the popup's placement mode is Custom.
			completionPopup.CustomPopupPlacementCallback += CompletionPopup_PlacementCallback;
		}

		public event EventHandler<SmartTextBox.PreviewEditKeyEventArgs> PreviewEditKeyDown;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Forwards the style to the popup. If applying it throws, the exception is swallowed
			// and the popup keeps its previous style.
			if (e.Property == CompletionPopupStyleProperty)
			{
				try
				{
					completionPopup.Style = e.NewValue as Style;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The null default means "not set", which lets ShouldShowCompletionPopup defer to
		/// ancestors; the property can be attached to any element.
		/// </summary>
		public static readonly DependencyProperty EnableCompletionPopupsProperty =
			DependencyProperty.RegisterAttached("EnableCompletionPopups", typeof(Boolean?), typeof(SmartTextBox), new PropertyMetadata(null));

		public static Boolean? GetEnableCompletionPopups(DependencyObject target)
		{
			return (Boolean?)target.GetValue(EnableCompletionPopupsProperty);
		}

		public static void SetEnableCompletionPopups(DependencyObject target, Boolean? value)
		{
			target.SetValue(EnableCompletionPopupsProperty, value);
		}

		public Boolean? EnableCompletionPopups
		{
			get { return (Boolean?)GetValue(EnableCompletionPopupsProperty); }
			set { SetValue(EnableCompletionPopupsProperty, value); }
		}

		/// <summary>
		/// Uses this control's own value if it is set; otherwise the first ancestor with a non-null
		/// value decides. If none is set the result is true, and any exception gives false.
		/// Example: this control is unset and its parent panel is false, so the result is false.
		/// </summary>
		bool ShouldShowCompletionPopup()
		{
			try
			{
				Boolean? enable = EnableCompletionPopups;
				if (!enable.HasValue)
					foreach (DependencyObject v in VisualTreeExtensions.VisualAncestors(this))
					{
						if (v == null || enable.HasValue)
							break;
						var ep = GetEnableCompletionPopups(v);
						if (ep.HasValue)
							enable = ep;
					}
				return enable ?? true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// When the popup is open it sees keys first. When it is closed, Ctrl+Space starts a
		/// session with no typed character. Any key still unhandled goes to PreviewEditKeyDown
		/// subscribers, and if they mark it handled the text box does not process it.
		/// </summary>
		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (!e.Handled && ShouldShowCompletionPopup())
			{
				if (completionPopup.IsOpen)
				{
					if (completionPopup.TryHandleKey(e.Key))
					{
						e.Handled = true;
					}
				}
				else if (e.Key == Key.Space)
				{
					if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
					{
						TryStartSession('\0');
						e.Handled = true;
					}
				}
			}

			if (!e.Handled)
			{
				var args = new PreviewEditKeyEventArgs
				{
					Key = e.Key
				};

				PreviewEditKeyDown?.Invoke(this, args);
				if (args.Handled)
					e.Handled = true;
			}
		}

		public class PreviewEditKeyEventArgs : EventArgs
		{
			public Key Key;
			public bool Handled;
		}

		/// <summary>
		/// Returns silently if there is no key, no matching IFragmentParser resource or no session.
		/// The parser receives the bound Text property, while Complete receives textBox.Text.
		/// </summary>
		private void TryStartSession(char insertedChar)
		{
			int selectionStart = textBox.CaretIndex;
			var key = CompletionProviderKey;
			if (key == null)
				return;
			var factory = this.TryFindResource(key) as IFragmentParser;
			if (factory == null)
				return;
			int caretIndex = selectionStart;
			// The caret is passed by ref, so the parser can move it; whatever value it leaves
			// becomes _AnchorCursorPosition.
			var session = factory.Parse(CompletionProviderContext, Text, ref caretIndex, insertedChar);
			if (session != null)
			{
				Controller.CompletionSession = session;
				// A handler is added for each new session. Its check against the current session
				// means updates from a replaced session no longer reach the popup.
				if (session is IProgressSource liveSession)
					liveSession.Updated += (o, e) =>
					{
						if (o == Controller.CompletionSession)
							completionPopup.Controller.UpdateSelection(e.Selection);
					};
				
				// The first completion passes no change info and treats a null text as empty.
				completionPopup.Controller.UpdateSelection(session.Complete(textBox.Text ?? "", textBox.CaretIndex, null));

				_AnchorCursorPosition = caretIndex;
				// The finally block clears _InitializedSession even if Show throws, so later
				// closes are never ignored by mistake.
				try
				{
					_InitializedSession = session;
					completionPopup.Show(PopupAlignment);
				}
				finally
				{
					_InitializedSession = null;
				}
			}
		}

		/// <summary>
		/// Sets both logical and keyboard focus. GoToEnd collapses the selection to the end of the
		/// text; SelectAll selects the whole text.
		/// </summary>
		public void FocusOnEditBox(CaretAction caretAction = CaretAction.None)
		{
			textBox.Focus();
			Keyboard.Focus(textBox);
			switch (caretAction)
			{
				case CaretAction.GoToEnd:
					textBox.SelectionStart = textBox.Text.Length;
					textBox.SelectionLength = 0;
					break;

				case CaretAction.SelectAll:
					textBox.SelectionStart = 0;
					textBox.SelectionLength = textBox.Text.Length;
					break;
			}
		}

		public enum CaretAction
		{
			None,
			GoToEnd,
			SelectAll,
		}

		public event TextChangedEventHandler TextChanged;

		/// <summary>
		/// With the popup open and a session active, each edit is forwarded to the session. With
		/// the popup closed, a single-character insertion starts a session, but only while the box
		/// has keyboard focus, so programmatic text changes do not open the popup. TextChanged is
		/// re-raised in every case.
		/// </summary>
		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (ShouldShowCompletionPopup())
			{
				if (completionPopup.IsOpen && Controller.CompletionSession != null)
				{
					HandleTextEvent(new TextChangeInfo(textBox.Text ?? "", e.Changes));
				}
				else if (completionPopup.IsOpen == false)
				{
					var te = new TextChangeInfo(textBox.Text ?? "", e.Changes);
					if (te.TypedChar != '\0' && textBox.IsKeyboardFocused)
						TryStartSession(te.TypedChar);
				}
			}
			TextChanged?.Invoke(this, e);
		}

		private void TextBox_SelectionChanged(object sender, RoutedEventArgs e)
		{
			// Passing null marks a caret-only event, which HandleTextEvent ignores unless the
			// caret actually moved.
			HandleTextEvent(null);
		}

		private void CompletionPopup_CommitRequested(object sender, BasicCompletionPopup.CommitEventArgs e)
		{
			char commitChar = '\0';
			// Tab commits with '\t' and Return with '\n'; any other key commits with '\0'.
			switch (e.Key)
			{
				case Key.Tab:
					commitChar = '\t';
					break;
				case Key.Return:
					commitChar = '\n';
					break;
			}
			DoCommit(commitChar);
		}

		/// <summary>
		/// Expects Controller.CompletionSession to be non-null. The text changes only when the
		/// popup's selected index lies inside FilteredSuggestions; Apply edits the text and caret
		/// through ref. The popup is always closed, and the event is raised only after it closes.
		/// </summary>
		private void DoCommit(char commitChar)
		{
			string text = textBox.Text;
			var suggestions = Controller.CompletionSession.FilteredSuggestions;
			SuggestionCommittedEventArgs args = null;
			if (suggestions != null && completionPopup.Controller.SelectedIndex >= 0 && completionPopup.Controller.SelectedIndex < suggestions.Length)
			{
				int selectionStart = textBox.CaretIndex;
				var suggestion = suggestions[completionPopup.Controller.SelectedIndex];
				Controller.CompletionSession.Apply(ref text, ref selectionStart, suggestion, commitChar);
				// The session is cleared before the new text is written. The TextChanged that the
				// write raises then finds the popup still open with no session and does nothing,
				// instead of feeding the edit back or starting a new session.
				Controller.CompletionSession = null;
				args = new SuggestionCommittedEventArgs(suggestion, commitChar);
				DependencyValueHelper.WriteValue(textBox, TextBox.TextProperty, text, AccessKind.Read);
				textBox.CaretIndex = selectionStart;
			}
			completionPopup.IsOpen = false;
			if (args != null)
				SuggestionCommitted?.Invoke(this, args);
		}

		public class SuggestionCommittedEventArgs : EventArgs
		{
			public readonly BasicCompletionSuggestion Suggestion;
			public readonly char CommitChar;

			public SuggestionCommittedEventArgs(BasicCompletionSuggestion suggestion, char commitChar)
			{
				Suggestion = suggestion;
				CommitChar = commitChar;
			}
		}

		public event EventHandler<SuggestionCommittedEventArgs> SuggestionCommitted;

		/// <summary>
		/// Returns early when there is no session, or when a caret-only event (ev null) leaves the
		/// caret where it was. Running and Failed commit the selected suggestion using the typed
		/// character. Failed then also cancels and tries a fresh session with that same character,
		/// and Done cancels. Any other state leaves the session open.
		/// </summary>
		private void HandleTextEvent(TextChangeInfo ev)
		{
			int newCaretIndex = textBox.CaretIndex;
			if (ev == null && newCaretIndex == _LastReportedCursorPosition)
				return;
			var c_session = Controller.CompletionSession;
			if (c_session == null)
				return;
			_LastReportedCursorPosition = newCaretIndex;
			var state = c_session.Complete(textBox.Text, newCaretIndex, ev);
			completionPopup.Controller.UpdateSelection(state);
			switch (state.Handle)
			{
				case JobState.Running:
				case JobState.Failed:
					DoCommit(ev?.TypedChar ?? '\0');
					if (state.Handle == JobState.Failed)
					{
						CancelCompletionSession();
						TryStartSession(ev?.TypedChar ?? '\0');
					}
					break;
				case JobState.Done:
					CancelCompletionSession();
					break;
			}
		}

		/// <summary>
		/// Closes that happen during the guarded Show are ignored. Any other close resets and
		/// clears the session, so the next keystroke cannot feed a stale session.
		/// </summary>
		private void CompletionPopup_Closed(object sender, EventArgs e)
		{
			if (Controller.CompletionSession == _InitializedSession && _InitializedSession != null)
				return;
			Controller.CompletionSession?.Reset();
			Controller.CompletionSession = null;
		}

		/// <summary>
		/// Can be called with no session; Reset is skipped when the session is null.
		/// </summary>
		public void CancelCompletionSession()
		{
			completionPopup.IsOpen = false;
			Controller.CompletionSession?.Reset();
			Controller.CompletionSession = null;
		}

		/// <summary>
		/// Returns null when the placement target is not a FrameworkElement. The horizontal offset
		/// is the left edge of the anchor character, or 0. The vertical offset is the panel height
		/// scaled by the device Y factor. Example: M22 1.5 and height 20 give 30 below; with Top
		/// and a popup 100 high it is -(100+30) = -130.
		/// </summary>
		public CustomPopupPlacement[] CompletionPopup_PlacementCallback(Size popupSize, Size targetSize, Point offset)
		{
			var panel = completionPopup.PlacementTarget as FrameworkElement;
			if (panel == null)
				return null;

			double horizOffset = 0;
			var textBox = panel as TextBox;
			// The anchor is checked against the current text length, because edits made after the
			// session started may have made the text shorter.
			if (textBox != null && _AnchorCursorPosition >= 0 && _AnchorCursorPosition <= textBox.Text.Length)
			{
				var rect = textBox.GetRectFromCharacterIndex(_AnchorCursorPosition);
				horizOffset = rect.Left;
			}

			var presentationTarget = PresentationSource.FromVisual(this).CompositionTarget;
			var matrix = presentationTarget.TransformToDevice.M22;

			if (PopupAlignment == VerticalAlignment.Top)
				return new CustomPopupPlacement[] {
					new CustomPopupPlacement(new Point(horizOffset, -(popupSize.Height + panel.ActualHeight * matrix)), PopupPrimaryAxis.Vertical)
				};
			else
				return new CustomPopupPlacement[] {
					new CustomPopupPlacement(new Point(horizOffset, panel.ActualHeight * matrix), PopupPrimaryAxis.Vertical)
				};
		}

		public event RoutedEventHandler TextBoxLostFocus;

		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			// Losing focus ends any open session before subscribers are told.
			if (completionPopup.IsOpen)
				CancelCompletionSession();
			TextBoxLostFocus?.Invoke(this, e);
		}

		/// <summary>
		/// Offers Escape to the popup first, then to PreviewEditKeyDown subscribers. Returns true
		/// if either consumed it.
		/// </summary>
		public bool TryConsumeEscape()
		{
			if (completionPopup.TryHandleKey(Key.Escape))
				return true;
			var args = new PreviewEditKeyEventArgs
			{
				Key = Key.Escape
			};

			PreviewEditKeyDown?.Invoke(this, args);
			if (args.Handled)
				return true;
			return false;
		}

		public bool IsPopupVisible
		{
			get
			{
				return completionPopup.IsOpen;
			}
		}
	}
}
