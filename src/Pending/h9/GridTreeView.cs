// Pending (H9): minimal version of GridTreeView (Controls/Trees/TreeView.cs, out of the build): a list of the top
// nodes of the FilteredNodeTree in its DataContext, bound to its SelectedNode. The lead merges it.
using System.Windows.Controls;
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
		}
	}
}
