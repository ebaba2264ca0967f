/// <summary>
/// An editor item source that exposes its public Entries list as its items.
/// </summary>
public class ItemList2 : EditorBase, IDocumentContext, IItemsSource2
{
	System.Collections.Generic.IEnumerable<INode> IItemsSource2.Items => Entries;

	public System.Collections.Generic.List<INode> Entries = new System.Collections.Generic.List<INode>();
}
