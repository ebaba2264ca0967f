/*
 * An inline-editable label control that swaps its Content between a label view and an edit box
 * built from the "EditBoxTemplate" resource, driven by the IsEditing flag on a nested controller
 * object. Editing starts on double-click, on a deferred single click when enabled, on typing or
 * Ctrl+V/Ctrl+Insert in the enclosing ListBoxItem, or through EditOnLoad, and all of these funnel
 * through BeginEdit. EndEdit clears IsEditing, optionally writes the edited text back to Text,
 * raises EditCompleted and then moves focus to a neighbouring list item. A focus request made
 * before the edit box has loaded is parked in _PendingFocusAction and replayed when the box loads.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor;
using System.ComponentModel;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for EditableLabel.xaml
	/// </summary>
	public partial class EditableLabel : UserControl
	{
		/// <summary>
		/// Binds two-way by default, so a commit in EndEdit flows back to a bound source without
		/// extra binding setup.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(EditableLabel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty AlternateLabelTextProperty = DependencyProperty.Register("AlternateLabelText", typeof(string), typeof(EditableLabel), new PropertyMetadata(null));

		/// <summary>
		/// When true, attaching to a ListBoxItem clears that item's FocusVisualStyle.
		/// </summary>
		bool suppressListBoxItemFocusRectangle = true;
		public bool SuppressListBoxItemFocusRectangle { get => suppressListBoxItemFocusRectangle; set => suppressListBoxItemFocusRectangle = value; }

		/// <summary>
		/// When true, a committed suggestion ends the edit with a commit.
		/// </summary>
		bool completeEditOnSuggestionCommits = true;
		public bool CompleteEditOnSuggestionCommits { get => completeEditOnSuggestionCommits; set => completeEditOnSuggestionCommits = value; }

		/// <summary>
		/// When true, Enter or a suggestion committed with a newline produces an index delta of 1,
		/// moving focus to the next list item.
		/// </summary>
		bool goToNextItemWhenCommittingWithEnter = true;
		public bool GoToNextItemWhenCommittingWithEnter { get => goToNextItemWhenCommittingWithEnter; set => goToNextItemWhenCommittingWithEnter = value; }

		/// <summary>
		/// Gates whether typing or pasting in the parent ListBoxItem starts an edit.
		/// </summary>
		bool startEditingOnKeyboardEvents = true;
		public bool StartEditingOnKeyboardEvents { get => startEditingOnKeyboardEvents; set => startEditingOnKeyboardEvents = value; }

		/// <summary>
		/// Both views are created once and reused. _Label is whatever Content held the first time
		/// IsEditing was set, and _Edit is the loaded template content.
		/// </summary>
		object _Label, _Edit;

		/// <summary>
		/// Every setter raises PropertyChanged even when the value is unchanged, so reassigning
		/// IsEditing still re-runs the content swap.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;
			void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

			bool _IsEditing; public bool IsEditing { get => _IsEditing; set { _IsEditing = value; OnPropertyChanged("IsEditing"); } }
			string _EditText; public string EditText { get => _EditText; set { _EditText = value; OnPropertyChanged("EditText"); } }
			string _LabelText; public string LabelText { get => _LabelText; set { _LabelText = value; OnPropertyChanged("LabelText"); } }
		}

		/// <summary>
		/// Created once per control and never replaced, so the subscription made in the constructor
		/// stays valid.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public EditableLabel()
		{
			InitializeComponent();
			Loaded += EditableLabel_Loaded;
			Controller.PropertyChanged += Controller_PropertyChanged;
		}

		private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Besides the view swap, an EditText change is copied to Text while editing when
			// UpdateSourceImmediately is set and the values differ.
			if (e.PropertyName == "IsEditing")
			{
				// This must be captured before Content is first replaced, or the label view would
				// be lost.
				if (_Label == null)
					_Label = Content;
				if (_Edit == null)
				{
					// Throws if the template resource cannot be found from this control.
					var template = (this.TryFindResource("EditBoxTemplate") as ControlTemplate) ?? throw new Exception("Missing edit box template");
					_Edit = template.LoadContent();
				}
				Content = Controller.IsEditing ? _Edit : _Label;
			}
			else if (e.PropertyName == "EditText" && UpdateSourceImmediately && Text != Controller.EditText)
				DependencyValueHelper.WriteValue(this, TextProperty, Controller.EditText, AccessKind.Read);
		}

		/// <summary>
		/// Nullable so that only a value set explicitly is pushed onto the edit box in
		/// EditBox_Loaded. An unset value reads as false.
		/// </summary>
		bool? _EnableCompletionPopups;
		public bool EnableCompletionPopups { get => _EnableCompletionPopups ?? false; set { _EnableCompletionPopups = value; if(_EditBox!=null)_EditBox.EnableCompletionPopups = value; } }

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public string AlternateLabelText
		{
			get { return (string)GetValue(AlternateLabelTextProperty); }
			set { SetValue(AlternateLabelTextProperty, value); }
		}

		public static readonly DependencyProperty SuggestionTemplateProperty = DependencyProperty.Register("SuggestionTemplate", typeof(DataTemplate), typeof(EditableLabel), new PropertyMetadata(null));
		public DataTemplate SuggestionTemplate
		{
			get { return (DataTemplate)GetValue(SuggestionTemplateProperty); }
			set { SetValue(SuggestionTemplateProperty, value); }
		}
		public static readonly DependencyProperty CompletionProviderKeyProperty = DependencyProperty.Register("CompletionProviderKey", typeof(string), typeof(EditableLabel), new PropertyMetadata(DefaultKeys.CompletionProviderKey));

		public string CompletionProviderKey
		{
			get { return (string)GetValue(CompletionProviderKeyProperty); }
			set { SetValue(CompletionProviderKeyProperty, value); }
		}


		public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register("IsEditable", typeof(bool), typeof(EditableLabel), new PropertyMetadata(true));

		public bool IsEditable
		{
			get { return (bool)GetValue(IsEditableProperty); }
			set { SetValue(IsEditableProperty, value); }
		}


		public static readonly DependencyProperty LabelFontStyleProperty = DependencyProperty.Register("LabelFontStyle", typeof(FontStyle), typeof(EditableLabel), new PropertyMetadata(FontStyles.Normal));

		public FontStyle LabelFontStyle
		{
			get { return (FontStyle)GetValue(LabelFontStyleProperty); }
			set { SetValue(LabelFontStyleProperty, value); }
		}


		public static readonly DependencyProperty LabelFontWeightProperty = DependencyProperty.Register("LabelFontWeight", typeof(FontWeight), typeof(EditableLabel), new PropertyMetadata(FontWeights.Normal));

		public FontWeight LabelFontWeight
		{
			get { return (FontWeight)GetValue(LabelFontWeightProperty); }
			set { SetValue(LabelFontWeightProperty, value); }
		}


		public static readonly DependencyProperty LabelDecorationsProperty = DependencyProperty.Register("LabelDecorations", typeof(TextDecorationCollection), typeof(EditableLabel), new PropertyMetadata(null));

		public TextDecorationCollection LabelDecorations
		{
			get { return (TextDecorationCollection)GetValue(LabelDecorationsProperty); }
			set { SetValue(LabelDecorationsProperty, value); }
		}

		public static readonly DependencyProperty IsSingleClickEditableProperty = DependencyProperty.Register("IsSingleClickEditable", typeof(bool), typeof(EditableLabel), new PropertyMetadata(false));

		public bool IsSingleClickEditable
		{
			get { return (bool)GetValue(IsSingleClickEditableProperty); }
			set { SetValue(IsSingleClickEditableProperty, value); }
		}

		/// <summary>
		/// Binds two-way and is reset to false once consumed, so a bound source sees that the
		/// request was handled.
		/// </summary>
		public static readonly DependencyProperty EditOnLoadProperty = DependencyProperty.Register("EditOnLoad", typeof(bool), typeof(EditableLabel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public bool EditOnLoad
		{
			get { return (bool)GetValue(EditOnLoadProperty); }
			set { SetValue(EditOnLoadProperty, value); }
		}

		/// <summary>
		/// When true, Text follows every EditText change during an edit instead of changing only on
		/// commit.
		/// </summary>
		public bool UpdateSourceImmediately { get; set; }

		private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!IsEnabled)
				return;
			// A double-click edits with everything selected and consumes the event.
			if (e.ClickCount == 2)
			{
				BeginEdit(null, SmartTextBox.CaretAction.SelectAll);
				e.Handled = true;
			}
			else if (e.ClickCount == 1 && IsSingleClickEditable)
				Dispatcher.BeginInvoke(new Action(BeginDelayedEdit), DispatcherPriority.ContextIdle);
		}

		/// <summary>
		/// Queued at ContextIdle so it runs after the click's other pending work. This matters
		/// because BeginEdit returns early unless the parent item is already selected.
		/// </summary>
		void BeginDelayedEdit()
		{
			BeginEdit(null, SmartTextBox.CaretAction.SelectAll);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// The label shows AlternateLabelText when it is non-null and otherwise Text. For
			// example, Text "abc" with no alternate shows "abc", while an alternate of "x" shows
			// "x".
			if (e.Property == TextProperty || e.Property == AlternateLabelTextProperty)
				Controller.LabelText = AlternateLabelText ?? Text;
			else if (IsLoaded && e.Property == EditOnLoadProperty && e.NewValue is bool b && b)
			{
				// This branch handles EditOnLoad being set after loading and bypasses the
				// selection check. Before loading, EditableLabel_Loaded handles the request.
				BeginEdit(null, SmartTextBox.CaretAction.SelectAll, true);
				DependencyValueHelper.WriteValue(this, EditOnLoadProperty, false, AccessKind.Read);
			}
		}

		private void EditableLabel_Loaded(object sender, RoutedEventArgs e)
		{
			// Attaching first gives BeginEdit a parent item to check, although the selection check
			// is bypassed here anyway.
			AttachToListItem();
			if (EditOnLoad)
			{
				BeginEdit(null, SmartTextBox.CaretAction.SelectAll, true);
				DependencyValueHelper.WriteValue(this, EditOnLoadProperty, false, AccessKind.Read);
			}
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
			// The enclosing ListBoxItem can change when the control is re-parented, so the
			// keyboard hooks are re-attached.
			AttachToListItem();
		}


		ListBoxItem _ParentItem;
		/// <summary>
		/// Uses the nearest ListBoxItem ancestor. Handlers on the previous item are removed before
		/// hooking the new one, so re-finding the same item leaves a single subscription. If no
		/// item is found, _ParentItem keeps its old value.
		/// </summary>
		private void AttachToListItem()
		{
			foreach (var p in VisualTreeExtensions.VisualAncestors(this.VisualParent))
			{
				if (p is ListBoxItem li)
				{
					if (_ParentItem != null)
					{
						_ParentItem.TextInput -= _ParentItem_TextInput;
						_ParentItem.KeyDown -= _ParentItem_KeyDown;
					}
					_ParentItem = li;
					if (SuppressListBoxItemFocusRectangle)
						li.FocusVisualStyle = null;
					_ParentItem.TextInput += _ParentItem_TextInput;
					_ParentItem.KeyDown += _ParentItem_KeyDown;
					break;
				}
			}
		}

		private void _ParentItem_KeyDown(object sender, KeyEventArgs e)
		{
			// Either Ctrl key with V or Insert starts an edit seeded with the clipboard text and
			// the caret at the end.
			if (e.Key == Key.V || e.Key == Key.Insert)
			{
				if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
				{
					if (StartEditingOnKeyboardEvents)
					{
						BeginEdit(Clipboard.GetText(), SmartTextBox.CaretAction.GoToEnd);
						e.Handled = true;
					}
				}
			}
		}

		private void _ParentItem_TextInput(object sender, TextCompositionEventArgs e)
		{
			// A carriage return is ignored, so Enter on a selected item does not start an edit
			// containing "\r".
			if (e.Text == "\r")
				return;
			if (StartEditingOnKeyboardEvents)
			{
				e.Handled = true;
				// The typed text replaces the current text, and the caret goes to the end by
				// default.
				BeginEdit(e.Text);
			}
		}

		SmartTextBox.CaretAction? _PendingFocusAction;
		SmartTextBox _EditBox;

		/// <summary>
		/// Returns unless the parent item is selected or the check is suppressed. Without a parent
		/// item, IsSelected reads as null, which also returns. A null initialText falls back to
		/// Text. Setting IsEditing swaps in the edit box, and focus is applied now if the box is
		/// loaded or deferred until it is.
		/// </summary>
		void BeginEdit(string initialText, SmartTextBox.CaretAction action = SmartTextBox.CaretAction.GoToEnd, bool suppressCheckIsSelected = false)
		{
			if (_ParentItem?.IsSelected != true && !suppressCheckIsSelected)
				return;
			if (!IsEnabled || !IsEditable)
				return;

			Controller.EditText = initialText ?? Text;
			Controller.IsEditing = true;

			var box = _EditBox;
			if (box != null && box.IsLoaded)
				box.FocusOnEditBox(action);
			else
				_PendingFocusAction = action;
		}

		public enum EditEndTrigger
		{
			Unknown,
			LostFocus,
			UpKey,
			DownKey,
			EnterKey,
			EscapeKey,
			SuggestionEnter,
			SuggestionOther,
		}

		/// <summary>
		/// FinalTextIfCommitting is set only on commit, so it stays null for Escape. Handlers may
		/// set SuppressListBoxUpdate, because it is read after the event is raised.
		/// </summary>
		public class EditCompletedEventArgs : EventArgs
		{
			public int ListBoxIndexDelta;
			public string FinalTextIfCommitting;
			public bool SuppressListBoxUpdate;
			public EditEndTrigger Trigger;
		}
		public event EventHandler<EditCompletedEventArgs> EditCompleted;

		private void EndEdit(EditEndTrigger trigger, bool commit)
		{
			// Several paths can end an edit, so clearing IsEditing first makes any EndEdit call
			// that arrives during this one return here.
			if (!Controller.IsEditing)
				return;

			Controller.IsEditing = false;
			// Starts as true only for a LostFocus end where EditBox_LostFocus found focus still
			// inside the same list.
			var args = new EditCompletedEventArgs() { Trigger = trigger, SuppressListBoxUpdate = trigger == EditEndTrigger.LostFocus && _SuppressListBoxUpdateOnLostFocus };

			switch (trigger)
			{
				case EditEndTrigger.DownKey:
					args.ListBoxIndexDelta = 1;
					break;
				case EditEndTrigger.UpKey:
					args.ListBoxIndexDelta = -1;
					break;
				case EditEndTrigger.EnterKey:
				case EditEndTrigger.SuggestionEnter:
					// Without this option, Enter commits in place with a delta of 0.
					if (GoToNextItemWhenCommittingWithEnter)
						args.ListBoxIndexDelta = 1;
					break;
			}

			if (commit)
				DependencyValueHelper.WriteValue(this, TextProperty, args.FinalTextIfCommitting = Controller.EditText, AccessKind.Read);

			EditCompleted?.Invoke(this, args);

			if (!args.SuppressListBoxUpdate)
			{
				var lBox = VisualTreeExtensions.FindVisualAncestor<ListBox>(_ParentItem);
				if (lBox != null)
				{
					// The target index is clamped to the list bounds. For example, SelectedIndex 4
					// with delta 1 in a 5-item list gives 5, which clamps to 4. SelectedIndex -1
					// with delta 0 clamps to 0. If no container exists at that index, nothing is
					// focused.
					int targetIndex = lBox.SelectedIndex + args.ListBoxIndexDelta;
					if (targetIndex < 0)
						targetIndex = 0;
					else if (targetIndex >= lBox.Items.Count)
						targetIndex = lBox.Items.Count - 1;

					lBox.UpdateLayout();	//Avoid a problem with navigating out of items with no focus rectangles
					(lBox.ItemContainerGenerator.ContainerFromIndex(targetIndex) as ListBoxItem)?.Focus();
				}
			}
		}

		bool _SuppressListBoxUpdateOnLostFocus;

		/// <summary>
		/// If the newly focused element sits in the same ListBox as this item, the focus move is
		/// suppressed so focus stays where the user put it. The edit is still committed either way.
		/// </summary>
		private void EditBox_LostFocus(object sender, RoutedEventArgs e)
		{
			bool suppressListBoxUpdate = false;
			if (_ParentItem != null)
			{
				var ourListBox = VisualTreeExtensions.FindVisualAncestor<ListBox>(_ParentItem);
				var focusedListBox = VisualTreeExtensions.FindVisualAncestor<ListBox>(Keyboard.FocusedElement as DependencyObject);

				if (ourListBox == focusedListBox)
					suppressListBoxUpdate = true;
			}
			_SuppressListBoxUpdateOnLostFocus = suppressListBoxUpdate;
			EndEdit(EditEndTrigger.LostFocus, true);
		}

		private void EditBox_PreviewKeyDown(object sender, SmartTextBox.PreviewEditKeyEventArgs e)
		{
			// Escape is the only key that ends without committing. All four keys are marked
			// handled so the edit box does not process them.
			switch (e.Key)
			{
				case Key.Enter:
					EndEdit(EditEndTrigger.EnterKey, true);
					e.Handled = true;
					break;
				case Key.Escape:
					EndEdit(EditEndTrigger.EscapeKey, false);
					e.Handled = true;
					break;
				case Key.Up:
					EndEdit(EditEndTrigger.UpKey, true);
					e.Handled = true;
					break;
				case Key.Down:
					EndEdit(EditEndTrigger.DownKey, true);
					e.Handled = true;
					break;
			}
		}

		private void EditBox_SuggestionCommitted(object sender, SmartTextBox.SuggestionCommittedEventArgs e)
		{
			// A newline commit char counts like Enter and may advance to the next item. Any other
			// char gives SuggestionOther with a delta of 0. The IsEditing check skips suggestions
			// committed after the edit has already ended.
			if (CompleteEditOnSuggestionCommits && Controller.IsEditing)
				EndEdit(e.CommitChar == '\n' ? EditEndTrigger.SuggestionEnter : EditEndTrigger.SuggestionOther, true);
		}

		private void EditBox_Loaded(object sender, RoutedEventArgs e)
		{
			// This is the first point where the edit box instance is known, so deferred settings
			// are applied here.
			_EditBox = (SmartTextBox)sender;
			if (_EnableCompletionPopups.HasValue)
				_EditBox.EnableCompletionPopups = _EnableCompletionPopups.Value;

			// Replays a focus action that BeginEdit requested before the box loaded, then clears
			// it so it runs only once.
			if (_PendingFocusAction != null)
			{
				_EditBox.FocusOnEditBox(_PendingFocusAction.Value);
				_PendingFocusAction = null;
			}
		}
	}
}
