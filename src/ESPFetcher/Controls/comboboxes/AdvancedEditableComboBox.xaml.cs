/*
 * Hosts a combo box whose two-way bound SelectedItem is mirrored by an inner controller, and lets
 * the user turn a NewItemCreator entry into a real item that is committed into a sorted editable
 * list. A change to the dependency property goes through OnPropertyChanged into
 * Controller.UpdateSelectedItem. A change made on the controller side raises SelectedItemChanged,
 * which writes back through DependencyValueHelper. Both directions pass through one ScopeCounter,
 * which is meant to stop each write from echoing. While a NewItemCreator is selected nothing is
 * written back, so Commit_Click or Cancel_Click decides what the bound value becomes.
 */
using MeldeTia;
using MeldeTia.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	/// <summary>
	/// Interaction logic for AdvancedEditableComboBox.xaml
	/// </summary>
	public partial class AdvancedEditableComboBox : UserControl
	{
		public AdvancedEditableComboBox()
		{
			InitializeComponent();
			// Routes controller-side selections, such as a committed new item, back out to the
			// SelectedItem dependency property.
			Controller.SelectedItemChanged += (s, e) => UpdateSelectedItem();
		}

		void UpdateSelectedItem()
		{
			// A NewItemCreator is only a placeholder in the editor, so it never reaches the bound
			// SelectedItem.
			if (!(Controller.SelectedItem is NewItemCreator))
				DependencyValueHelper.WriteValue(this, SelectedItemProperty, Controller.SelectedItem, AccessKind.WriteIfUnbound);
		}

		public class ControllerImpl : NotifyingModel
		{
			object _SelectedItem;
			public object SelectedItem
			{
				get { return _SelectedItem; }
				set
				{
					_SelectedItem = value;
					RaisePropertyChanged(nameof(SelectedItem));

					// When this setter runs inside UpdateSelectedItem, that method already holds a
					// scope of the same counter, which keeps a value that came from the dependency
					// property from being written back to it.
					using (var updater = _SelectedItemUpdater.AcquireScope())
					{
						// A null value never raises the event, so clearing the controller never
						// writes null to the bound property.
						if (updater.IsFirstAcquirer && value != null)
							SelectedItemChanged?.Invoke(this, EventArgs.Empty);
					}
				}
			}

			public event EventHandler SelectedItemChanged;


			public void UpdateSelectedItem(object newValue)
			{
				using (var updater = _SelectedItemUpdater.AcquireScope())
				{
					if (updater.IsFirstAcquirer)
						SelectedItem = newValue;
				}
			}

			private ScopeCounter _SelectedItemUpdater = new ScopeCounter();
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public static readonly DependencyProperty EditableItemListProperty = DependencyProperty.Register("EditableItemList", typeof(IEnumerable), typeof(AdvancedEditableComboBox), new PropertyMetadata());
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(AdvancedEditableComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty EditorTemplateProperty = DependencyProperty.Register("EditorTemplate", typeof(DataTemplate), typeof(AdvancedEditableComboBox), new PropertyMetadata());
		public static readonly DependencyProperty ComboBoxStyleProperty = DependencyProperty.Register("ComboBoxStyle", typeof(Style), typeof(AdvancedEditableComboBox), new PropertyMetadata());
		public static readonly DependencyProperty ShortcutButtonStyleProperty = DependencyProperty.Register("ShortcutButtonStyle", typeof(Style), typeof(AdvancedEditableComboBox), new PropertyMetadata());

		public IEnumerable EditableItemList
		{
			get { return (IEnumerable)GetValue(EditableItemListProperty); }
			set { SetValue(EditableItemListProperty, value); }
		}


		public object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public DataTemplate EditorTemplate
		{
			get { return (DataTemplate)GetValue(EditorTemplateProperty); }
			set { SetValue(EditorTemplateProperty, value); }
		}

		public Style ComboBoxStyle
		{
			get { return (Style)GetValue(ComboBoxStyleProperty); }
			set { SetValue(ComboBoxStyleProperty, value); }
		}

		public Style ShortcutButtonStyle
		{
			get { return (Style)GetValue(ShortcutButtonStyleProperty); }
			set { SetValue(ShortcutButtonStyleProperty, value); }
		}


		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Pushes every change of the bound value, from code or from a binding, into the
			// controller.
			if (e.Property == SelectedItemProperty)
				Controller.UpdateSelectedItem(e.NewValue);
		}

		private void Commit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// If the selection is not a NewItemCreator or GetValue yields null, the exception
				// below is passed to WindowOrderHost.Report instead of escaping the click handler.
				var creator = Controller.SelectedItem as NewItemCreator;
				var newItem = creator?.GetValue();
				if (newItem == null)
					throw new Exception("Failed to create a new item");
				// A null EditableItemList makes LocateOrInsertItem hand back newItem unchanged, so
				// it is selected without being stored.
				Controller.SelectedItem = LocateOrInsertItem((IList)EditableItemList, newItem);
			}
			catch (Exception ex)
			{
				WindowOrderHost.Report(ex);
			}
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			// Reassigning the last bound value replaces the NewItemCreator selection in the
			// controller and leaves the bound property as it was.
			Controller.SelectedItem = SelectedItem;
		}

		private void ContentPresenter_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				Commit_Click(sender, e);
			}
		}

		public static T LocateOrInsertItem<T>(IList<T> list, T newItem) where T : IComparable
		{
			return (T)LocateOrInsertItem((IList)list, (object)newItem);
		}

		/// <summary>
		/// Returns an element that compares equal to newItem if there is one, and otherwise inserts
		/// newItem after the last element it compares greater than. For [2, 5, 8] and 6, the
		/// pointer moves to 1 and then to 2, and 8 gives a negative result, so the list becomes [2,
		/// 5, 6, 8]. For 5 the existing 5 is returned and nothing is inserted. An item that is not
		/// IComparable scores 1 against every element and is appended.
		/// </summary>
		public static object LocateOrInsertItem(IList list, object newItem)
		{
			if (list == null || newItem == null)
				return newItem;
			int insertionPoint = list.Count;
			for (int i = 0; i < list.Count; i++)
			{
				int c= (newItem as IComparable)?.CompareTo(list[i]) ?? 1;
				if (c == 0)
					return list[i];
				if (c > 0)
					insertionPoint = i + 1;
			}
			list.Insert(insertionPoint, newItem);
			return newItem;
		}
	}

	/// <summary>
	/// Returns Visible when "value is a NewItemCreator" equals ShowForNewItemCreator, so one
	/// instance can show the editor parts and another can show the normal parts.
	/// </summary>
	public class AdvancedEditableComboBoxVisibilityConverter : IValueConverter
	{
		public bool ShowForNewItemCreator { get; set; }
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if ((value is NewItemCreator) == ShowForNewItemCreator)
				return Visibility.Visible;
			else
				return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

}
