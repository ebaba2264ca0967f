/*
 * Wraps a ComboBoxWithMargins named cbItems with a text filter. ItemsSource becomes
 * Controller.AllItems, and the controller keeps FilteredItems by asking the owner's FilterItem
 * event about each item. While the drop-down is open, cbItems shows FilteredItems; once it closes,
 * cbItems shows AllItems again. SelectionChanged is held back while the drop-down is open and
 * raised once on close if the selection differs from the one at opening.
 */
using MeldeTia.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	/// <summary>
	/// Interaction logic for SearchableComboBox.xaml
	/// </summary>
	public partial class SearchableComboBox : UserControl
	{
		public SearchableComboBox()
		{
			InitializeComponent();
			Controller = new ControllerImpl(this);
		}
		public ControllerImpl Controller { get; }
		public class ControllerImpl
		{
			private IEnumerable _AllItems;
			public IEnumerable AllItems
			{
				get { return _AllItems; }
				set
				{
					// Unhooks the old collection, so changes to a replaced source no longer alter
					// FilteredItems.
					if (_AllItems is INotifyCollectionChanged)
						(_AllItems as INotifyCollectionChanged).CollectionChanged -= Controller_CollectionChanged;
					_AllItems = value;
					if (value is INotifyCollectionChanged)
						(value as INotifyCollectionChanged).CollectionChanged += Controller_CollectionChanged;
					ApplyFilter();
				}
			}

			private void Controller_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				// Pure additions are filtered one by one and appended to the end of FilteredItems,
				// whatever their index in the source. Every other action, such as remove, replace,
				// move or reset, rebuilds the whole list.
				if (e.Action == NotifyCollectionChangedAction.Add && e.OldItems == null && e.NewItems != null)
				{
					foreach (var i in e.NewItems)
					{
						if (_Owner.FilterMatches(i, _Filter))
							FilteredItems.Add(i);
					}
				}
				else
					ApplyFilter();
			}

			private string _Filter;
			public string Filter
			{
				get { return _Filter; }
				set
				{
					_Filter = value;
					ApplyFilter();
				}
			}

			/// <summary>
			/// Clears FilteredItems and re-adds every matching item in source order. Any change to
			/// the source or the filter text comes through here or the incremental path above.
			/// </summary>
			private void ApplyFilter()
			{
				FilteredItems.Clear();
				foreach (var i in AllItems.EnsureNotNull())
				{
					if (_Owner.FilterMatches(i, _Filter))
						FilteredItems.Add(i);
				}
			}


			public ObservableCollection<object> FilteredItems { get; } = new ObservableCollection<object>();
			private SearchableComboBox _Owner;

			public ControllerImpl(SearchableComboBox owner)
			{
				_Owner = owner;
			}
		}

		private bool FilterMatches(object item, string filter)
		{
			// Match starts false, so with no FilterItem handler nothing matches and the open
			// drop-down is empty. Handlers report a hit by setting e.Match.
			var e = new FilterItemEventArgs() { Filter = filter, Item = item, Match = false };
			FilterItem?.Invoke(this, e);
			return e.Match;
		}

		public class FilterItemEventArgs : EventArgs
		{
			public object Item;
			public string Filter;
			public bool Match;
		}
		public event EventHandler<FilterItemEventArgs> FilterItem;



		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(SearchableComboBox), new PropertyMetadata(null));

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ItemsSourceProperty)
			{
				Controller.AllItems = (IEnumerable)e.NewValue;
				// Treats a new source like a closed drop-down, which points cbItems at the new
				// AllItems and clears the remembered selection.
				ComboBoxWithMargins_DropDownClosed(null, null);
			}
		}


		public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(SearchableComboBox), new PropertyMetadata());

		public DataTemplate ItemTemplate
		{
			get { return (DataTemplate)GetValue(ItemTemplateProperty); }
			set { SetValue(ItemTemplateProperty, value); }
		}


		public DataTemplateSelector ItemTemplateSelector
		{
			get
			{
				return cbItems.ItemTemplateSelector;
			}
			set
			{
				cbItems.ItemTemplateSelector = value;
			}
		}

		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(SearchableComboBox), new FrameworkPropertyMetadata()
		{
			BindsTwoWayByDefault = true,
			DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
		});

		public object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(SearchableComboBox), new FrameworkPropertyMetadata(false)
		{
			BindsTwoWayByDefault = true,
			DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
		});

		public bool IsDropDownOpen
		{
			get { return (bool)GetValue(IsDropDownOpenProperty); }
			set { SetValue(IsDropDownOpenProperty, value); }
		}


		object _SelectionBeforeDropDown;
		bool _DropDownOpen;

		private void ComboBoxWithMargins_DropDownOpened(object sender, EventArgs e)
		{
			// The selection at opening is recorded so that closing can tell whether it changed.
			_SelectionBeforeDropDown = cbItems.SelectedItem;
			_DropDownOpen = true;
			cbItems.ItemsSource = Controller.FilteredItems;

			var popupHeader = cbItems.PopupHeader;

			// The focus scope is taken two Parent steps above the header, and logical focus inside
			// that scope is put on the header, so typing reaches it as soon as the list opens.
			var focusScope = (popupHeader?.Parent as Control)?.Parent;
			if (focusScope != null)
				FocusManager.SetFocusedElement(focusScope, popupHeader);
		}

		private void ComboBoxWithMargins_DropDownClosed(object sender, EventArgs e)
		{
			cbItems.ItemsSource = Controller.AllItems;
			_DropDownOpen = false;

			// Compares references. If the selection changed while open, SelectionChanged fires
			// once here, with null event args and the sender passed to this method, which is null
			// when called from OnPropertyChanged.
			if (cbItems.SelectedItem != _SelectionBeforeDropDown)
				cbItems_SelectionChanged(sender, null);

			_SelectionBeforeDropDown = null;
		}


		public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
		private void cbItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// While open, the list swap and the user's browsing change cbItems' selection, and
			// none of these changes is passed on.
			if (!_DropDownOpen)
			{
				SelectionChanged?.Invoke(sender, e);
			}
		}

		public FrameworkElement PopupFooter
		{
			get
			{
				return cbItems.PopupFooter;
			}
			set
			{
				cbItems.PopupFooter = value;
			}
		}

		public DataTemplate ItemSuffixTemplate
		{
			get { return cbItems.ItemSuffixTemplate; }
			set
			{
				cbItems.ItemSuffixTemplate = value;
			}
		}

		public bool LimitPopupWidth
		{
			get
			{
				return cbItems.LimitPopupWidth;
			}
			set
			{
				cbItems.LimitPopupWidth = value;
			}
		}

		/// <summary>
		/// Subscribers attach directly to cbItems, so the sender they receive is cbItems and not
		/// this control.
		/// </summary>
		public event EventHandler DropDownOpened
		{
			add
			{
				cbItems.DropDownOpened += value;
			}
			remove
			{
				cbItems.DropDownOpened -= value;
			}
		}

		public void SetAutomationID(string id)
		{
			AutomationProperties.SetAutomationId(this, id);
		}

		private void FixFilterDataContext(object sender, RoutedEventArgs e)
		{
			(sender as TextBox).DataContext = Controller;
		}
	}
}
