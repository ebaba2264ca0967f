/*
 * A ListView with its own GridView that shows a flattened tree in columns. Like TreeListBox, it
 * binds ItemsSource and SelectedItem to the Tree's LinearNodeCollection and SelectedNode. Header
 * clicks are caught as routed Click events and re-raised as HeaderClicked with the column's index.
 * ColumnHeaderContainerStyle is copied onto the GridView whenever it changes. The selection is
 * scrolled into view whenever ItemsSource changes, and on selection changes only when
 * AutoScrollSelectionIntoView is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using MeldeTia.Trees;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	[ContentProperty("Columns")]
	public class GridTreeView : ListView
	{
		public static readonly TypedDependencyProperty<ILinearTree> TreeProperty = PropertyRegistrar<ILinearTree>.Register2<GridTreeView>(nameof(Tree), null, RenderOptions2.None);
		public static readonly TypedDependencyProperty<Style> ColumnHeaderContainerStyleProperty = PropertyRegistrar<Style>.Register2<GridTreeView>(nameof(ColumnHeaderContainerStyle), null, RenderOptions2.None);
		GridView _GridView;

		public GridTreeView()
		{
			View = _GridView = new GridView();

			this.SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			this.SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			// GridViewColumnHeader derives from ButtonBase, so its clicks bubble to this handler.
			// Clicks from other buttons also arrive here and are filtered out below.
			this.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
		}

		void ColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is GridViewColumnHeader hdr)
			{
				// Gives -1 when the header's column is not in this view's collection.
				var index = Columns.IndexOf(hdr.Column);
				HeaderClicked?.Invoke(this, new HeaderClickedEventArgs(hdr, index));
			}
		}

		public event EventHandler<HeaderClickedEventArgs> HeaderClicked;

		public ILinearTree Tree
		{
			get { return TreeProperty.GetValue(this); }
			set { TreeProperty.SetValue(this, value); }
		}

		public GridViewColumnCollection Columns { get { return _GridView.Columns; } }

		public Style ColumnHeaderContainerStyle
		{
			get { return ColumnHeaderContainerStyleProperty.GetValue(this); }
			set { ColumnHeaderContainerStyleProperty.SetValue(this, value); }
		}
		public bool AutoScrollSelectionIntoView { get; set; }

		/// <summary>
		/// Keeps the GridView's header style in sync with the property. Scroll failures after an
		/// items or selection change are swallowed.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (ColumnHeaderContainerStyleProperty.IsMatch(e.Property))
			{
				_GridView.ColumnHeaderContainerStyle = ColumnHeaderContainerStyle;
			}
			else if (e.Property == ItemsSourceProperty)
			{
				try
				{
					var sel = this.SelectedItem;
					this.ScrollIntoView(sel);
				}
				catch
				{
				}
			}
			else if (e.Property == SelectedItemProperty)
			{
				if (AutoScrollSelectionIntoView)
				{
					try
					{
						var sel = this.SelectedItem;
						this.ScrollIntoView(sel);
					}
					catch
					{
					}
				}
			}
		}
	}
}
