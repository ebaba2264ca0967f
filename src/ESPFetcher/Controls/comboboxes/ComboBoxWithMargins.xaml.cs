/*
 * A ComboBox subclass that adds popup header, footer and overlay elements, item prefix and suffix
 * templates, and a per-item delete action. Delete goes to CustomDeleteHandler when one is
 * attached, and otherwise removes the item from an IList ItemsSource. A focus hook pulls keyboard
 * focus back when it moves to a specific AdornerDecorator that is an ancestor of this control.
 * FixPopupResources copies the stored key/value pairs into a popup's resources.
 */
using MeldeTia.Tools;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	public partial class ComboBoxWithMargins : ComboBox, IDropDownHost
	{
		public DataTemplate ItemPrefixTemplate{ get; set; } = new DataTemplate();
		public DataTemplate ItemSuffixTemplate { get; set; } = new DataTemplate();

		List<KeyValuePair<object, object>> _OldResources = new List<KeyValuePair<object, object>>();
		public ComboBoxWithMargins()
		{
			InitializeComponent();
		}

		public bool LimitPopupWidth { get; set; }
		public FrameworkElement PopupHeader { get; set; }
		public FrameworkElement PopupFooter { get; set; }
		public FrameworkElement PopupOverlay { get; set; }

		public static readonly DependencyProperty HighlightSelectionWhenFocusedProperty = DependencyProperty.Register("HighlightSelectionWhenFocused", typeof(bool), typeof(ComboBoxWithMargins), new PropertyMetadata(false));
		public bool HighlightSelectionWhenFocused
		{
			get { return (bool)GetValue(HighlightSelectionWhenFocusedProperty); }
			set { SetValue(HighlightSelectionWhenFocusedProperty, value); }
		}

		public event System.Action<object> CustomDeleteHandler;
		private void DeleteItem_Click(object sender, RoutedEventArgs e)
		{
			// With a handler attached, the list is left untouched and the handler alone decides
			// what deleting means.
			if(CustomDeleteHandler!=null)
			{
				CustomDeleteHandler((sender as FrameworkElement).DataContext);
				return;

			}
			// An ItemsSource that is not an IList, or is null, makes delete do nothing.
			if (!(this.ItemsSource is IList list))
				return;
			var item = (sender as FrameworkElement).DataContext;
			list.Remove(item);
		}

		private static bool IsParentOf(DependencyObject parent, DependencyObject child)
		{
			// Walks up the visual tree starting at child itself, so passing the same element for
			// both returns true.
			for (var current = child;current!=null;current=VisualTreeHelper.GetParent(current))
				if (current== parent)
					return true;
			return false;
		}

		int _FocusWorkaroundInProgress = 0;
		protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
		{
			// The counter is raised around the Focus call below, so the focus changes that call
			// causes are passed straight to the base handler instead of re-entering this check.
			if (!IsKeyboardFocusWithin && _FocusWorkaroundInProgress == 0)
			{
				// Matches only when focus lands on an AdornerDecorator that encloses this combo
				// box and whose child type is named AvalonAdapter. In that case focus is taken
				// back and the base handler is skipped for this change.
				if (Keyboard.PrimaryDevice.FocusedElement is AdornerDecorator ad &&ad.Child?.GetType()?.Name=="AvalonAdapter" && IsParentOf(ad, this))
				{
					try
					{
						_FocusWorkaroundInProgress++;
						Keyboard.PrimaryDevice.Focus(this);
					}
					finally
					{
						_FocusWorkaroundInProgress--;
					}
					return;
				}
			}
			base.OnIsKeyboardFocusWithinChanged(e);
		}

		private void FixPopupResources(object sender, RoutedEventArgs e)
		{
			var popup = sender as System.Windows.Controls.Primitives.Popup;
			foreach (var kv in _OldResources)
			{
				// Removing first means a key already present in the popup is replaced by the
				// stored value.
				popup.Resources.Remove(kv.Key);
				popup.Resources.Add(kv.Key, kv.Value);
			}
		}

		bool IDropDownHost.IsEditable
		{
			get
			{
				return this.IsEditable;
			}
		}
	}
}
