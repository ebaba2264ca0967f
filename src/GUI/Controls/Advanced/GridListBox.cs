/*
 * Wraps a ListView around a single GridView created in the constructor, so columns given as XAML
 * content go straight into that view's column collection. A typed dependency property for the
 * header container style is copied onto the GridView whenever it changes, and replacing the items
 * source scrolls the current selection back into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.Advanced
{
	[ContentProperty("Columns")]
	public class GridListBox : ListView
	{
		GridView _GridView;

		public GridListBox()
		{
			View = _GridView = new GridView();
		}

		public GridViewColumnCollection Columns
		{
			get { return _GridView.Columns; }
		}

		public Style ColumnHeaderContainerStyle
		{
			get { return ColumnHeaderContainerStyleProperty.GetValue(this); }
			set { ColumnHeaderContainerStyleProperty.SetValue(this, value); }
		}

		public static readonly TypedDependencyProperty<Style> ColumnHeaderContainerStyleProperty = PropertyRegistrar<Style>.Register2<GridListBox>("ColumnHeaderContainerStyle",
			null, RenderOptions2.None);

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (ColumnHeaderContainerStyleProperty.IsEqualTo(e.Property))
			{
				_GridView.ColumnHeaderContainerStyle = ColumnHeaderContainerStyle;
				return;
			}
			else if (ItemsSourceProperty == e.Property)
			{
				// Any exception raised while scrolling to the selected item is swallowed, so
				// changing the items source never fails because of it.
				try
				{
					var item = SelectedItem;
					ScrollIntoView(item);
				}
				catch { }
			}
		}
	}
}
