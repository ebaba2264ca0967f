/*
 * Hosts a collapsible, editable list view over ItemsSource. The ControllerImpl instance exposed as
 * Controller holds the state the view shows: expanded state, selected row, summary text and
 * reordering-button visibility. Add and remove either edit a growable IList in place or build a
 * resized copy of an array and write it back for ItemsSource, then recompute the summary. The host
 * supplies behavior through three events: CreateNewItem must produce each new item, GetItemFlags
 * can veto deletion of an item, and ComputeSummaryLine can replace the default item-count summary.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for ExpandableMulticolumnListEditor.xaml
	/// </summary>
	[System.Windows.Markup.ContentProperty("Columns")]
	public partial class ExpandableMulticolumnListEditor : UserControl
	{
		/// <summary>
		/// Property-change model for the control's own state; setters also raise notices for the
		/// Visibility properties derived from them, so bindings on those refresh too.
		/// </summary>
		public class ControllerImpl : NotifyingModel
		{
			bool _IsExpanded;
			public bool IsExpanded
			{
				get { return _IsExpanded; }
				set { _IsExpanded = value; RaisePropertyChanged("IsExpanded"); RaisePropertyChanged("ListVisibility"); }
			}

			public int SelectedIndex { get => _SelectedIndex; set { _SelectedIndex = value; RaisePropertyChanged(nameof(SelectedIndex)); } }
			/// <summary>
			/// -1 means no row is selected; Remove_Click does nothing while the value is negative.
			/// </summary>
			int _SelectedIndex = -1;

			public Visibility ListVisibility 
			{
				get{
					if(IsExpanded)
						return Visibility.Visible;
					else
						return Visibility.Collapsed;
				}
			}

			/// <summary>
			/// Uses Hidden rather than Collapsed, so the buttons keep their layout space when not
			/// shown, unlike the list itself.
			/// </summary>
			public Visibility ReorderingButtonVisibility
			{
				get
				{
					if(ShowReorderingButtons)
						return Visibility.Visible;
					else
						return Visibility.Hidden;
				}
			}

			bool _ShowReorderingButtons;
			public bool ShowReorderingButtons 
			{
				get{ return _ShowReorderingButtons;}
				set{_ShowReorderingButtons = value; RaisePropertyChanged("ShowReorderingButtons"); RaisePropertyChanged("ReorderingButtonVisibility");}
			}

			string _SummaryLine;
			public string SummaryLine 
			{
				get{ return _SummaryLine;}
				set{_SummaryLine = value; RaisePropertyChanged("SummaryLine");}
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();


		public ExpandableMulticolumnListEditor()
		{
			InitializeComponent();
		}

		/// <summary>
		/// This is the ContentProperty named on the class, so columns written as XAML children go
		/// straight into the inner GridView's collection.
		/// </summary>
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public GridViewColumnCollection Columns
		{
			get { return gridView.Columns; }
		}

		public static readonly DependencyProperty ListViewStyleProperty = DependencyProperty.Register("ListViewStyle", typeof(Style), typeof(ExpandableMulticolumnListEditor));
		public static readonly DependencyProperty GridViewStyleProperty = DependencyProperty.Register("GridViewStyle", typeof(Style), typeof(ExpandableMulticolumnListEditor));
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ExpandableMulticolumnListEditor));
		public static readonly DependencyProperty VerticalTextBoxAlignmentProperty = DependencyProperty.Register("VerticalTextBoxAlignment", typeof(VerticalAlignment), typeof(ExpandableMulticolumnListEditor), new PropertyMetadata(VerticalAlignment.Center));

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public Style ListViewStyle
		{
			get { return (Style)GetValue(ListViewStyleProperty); }
			set { SetValue(ListViewStyleProperty, value); }
		}

		public Style GridViewStyle
		{
			get { return (Style)GetValue(GridViewStyleProperty); }
			set { SetValue(GridViewStyleProperty, value); }
		}

		public VerticalAlignment VerticalTextBoxAlignment
		{
			get { return (VerticalAlignment)GetValue(VerticalTextBoxAlignmentProperty); }
			set { SetValue(VerticalTextBoxAlignmentProperty, value); }
		}

		/// <summary>
		/// Only assigning a new ItemsSource value arrives here; edits made inside the same
		/// collection do not, which is why Add_Click and Remove_Click call UpdateSummary
		/// themselves.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			if (e.Property == ItemsSourceProperty)
				UpdateSummary();
			base.OnPropertyChanged(e);
		}

		private void Add_Click(object sender, RoutedEventArgs e)
		{
			var ea = new NewItemEventArgs();
			CreateNewItem?.Invoke(this, ea);
			var newItem = ea.NewItem;
			// With no CreateNewItem subscriber, or one that leaves NewItem unset, adding throws.
			if (newItem == null)
				throw new Exception("Failed to create a new item");

			// Arrays implement IList but report IsFixedSize true, so they skip this branch and
			// reach the copy path below; any other fixed-size list ends in the throw.
			var list = ItemsSource as System.Collections.IList;
			if (list != null && !list.IsFixedSize)
			{
				list.Add(newItem);
				Controller.SelectedIndex = list.Count - 1;
			}
			else
			{
				var arr = ItemsSource as System.Array;
				if (arr != null)
				{
					// Example: a three-element array becomes a four-element array of the same
					// element type, the new item goes at index 3 and SelectedIndex becomes 3.
					var newArray = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length + 1);
					Array.Copy(arr, newArray, arr.Length);
					newArray.SetValue(newItem, arr.Length);
					DependencyValueHelper.WriteValue(this, ItemsSourceProperty, newArray, AccessKind.Read);
					Controller.SelectedIndex = newArray.Length - 1;
				}
				else
					throw new Exception("Don't know how to edit the collection");
			}
			UpdateSummary();
		}

		void UpdateSummary()
		{
			var args = new SummaryEventArgs(ItemsSource);
			ComputeSummaryLine?.Invoke(this, args);

			var summary = args.SummaryLine;
			// A null SummaryLine means no handler supplied one. An empty collection yields "(0
			// items)", and "(empty)" appears only when ItemsSource itself is null; OfType skips
			// null entries, so they are not counted.
			if (summary == null)
			{
				var src = ItemsSource;
				if (src != null)
					summary = $"({src.OfType<object>().Count()} items)";
				else
					summary = "(empty)";
			}

			Controller.SummaryLine = summary;
		}

		public event EventHandler<NewItemEventArgs> CreateNewItem;
		public event EventHandler<SummaryEventArgs> ComputeSummaryLine;
		public event EventHandler<ItemFlagsEventArgs> GetItemFlags;

		/// <summary>
		/// AllowDeletion starts true, so with no GetItemFlags subscriber every item may be deleted.
		/// </summary>
		ItemFlagsEventArgs ComputeItemFlags(object item)
		{
			var args = new ItemFlagsEventArgs(item);
			GetItemFlags?.Invoke(this, args);
			return args;
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			if (Controller.SelectedIndex < 0)
				return;

			var list = ItemsSource as System.Collections.IList;
			if (list != null && !list.IsFixedSize)
			{
				if (!ComputeItemFlags(list[Controller.SelectedIndex]).AllowDeletion)
					return;

				list.RemoveAt(Controller.SelectedIndex);
			}
			else
			{
				var arr = ItemsSource as System.Array;
				if (arr != null)
				{
					if (!ComputeItemFlags(arr.GetValue(Controller.SelectedIndex)).AllowDeletion)
						return;

					var newArray = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length - 1);
					// Example: with length 5 and SelectedIndex 2, indices 0 and 1 are copied
					// first, then indices 3 and 4 move into positions 2 and 3 of the four-element
					// array.
					Array.Copy(arr, 0, newArray, 0, Controller.SelectedIndex);
					Array.Copy(arr, Controller.SelectedIndex + 1, newArray, Controller.SelectedIndex, arr.Length - Controller.SelectedIndex - 1);
					DependencyValueHelper.WriteValue(this, ItemsSourceProperty, newArray, AccessKind.Read);
				}
				else
					throw new Exception("Don't know how to edit the collection");
			}
			UpdateSummary();
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
		}

		private void list_MouseDown(object sender, MouseButtonEventArgs e)
		{
		}

		private void list_KeyDown(object sender, KeyEventArgs e)
		{
			// Reuses the button handler, which reads neither of its arguments, so nulls are
			// passed.
			if (e.Key == Key.Delete)
				Remove_Click(null, null);
		}

		private void list_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void list_Drop(object sender, DragEventArgs e)
		{
		}
	}
}

/// <summary>
/// The CreateNewItem handler must assign NewItem; Add_Click throws if it is still null.
/// </summary>
public class NewItemEventArgs : EventArgs
{
	public object NewItem;
}

public class ItemFlagsEventArgs : EventArgs
{
	public object Item;
	public bool AllowDeletion = true;
	public ItemFlagsEventArgs(object item) { Item = item; }
}

/// <summary>
/// Handlers read ItemsSource and may set SummaryLine; leaving it null keeps the default count text.
/// </summary>
public class SummaryEventArgs : EventArgs
{
	public readonly IEnumerable ItemsSource;
	public string SummaryLine;
	public SummaryEventArgs(IEnumerable itemsSource) => ItemsSource = itemsSource;
}
