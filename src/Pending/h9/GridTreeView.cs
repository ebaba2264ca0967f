// Pending (H9): minimal version of GridTreeView (Controls/Trees/TreeView.cs, out of the build): a list of the top
// nodes of the FilteredNodeTree in its DataContext, bound to its SelectedNode. The lead merges it.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	public class GridTreeView : ListView
	{
		public GridTreeView()
		{
			DisplayMemberPath = "Name";
			SetBinding(ItemsSourceProperty, new Binding("Nodes"));
			SetBinding(SelectedItemProperty, new Binding("SelectedNode") { Mode = BindingMode.TwoWay });
			AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
		}

		// (H19) The column header clicks, as the real GridTreeView raises them (the symbol results window sorts on them).
		void ColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is GridViewColumnHeader hdr)
				HeaderClicked?.Invoke(this, new HeaderClickedEventArgs(hdr, (View as GridView)?.Columns.IndexOf(hdr.Column) ?? -1));
		}

		public event EventHandler<HeaderClickedEventArgs> HeaderClicked;
	}
}
