// Copies from the contract files ESPFetcher.2.cs and Interop.cs (out of the build until H3 brings them in):
// the tree view model contracts NodeBase/FilterableNode/NodeTreeModel and the outline nodes implement.
using System;

public interface IExpandable {
    NodeInfo GetChildren(ExpandState state = ExpandState.Default);
    bool IsLeaf { get; }
    void SetIsExpandedFromGUIThread(bool expanded, ExpandReason reason);
    IHasState Owner { get; }
}

public enum ExpandReason : int {
    Manual = 0,
    Automatic = 1,
}

public enum ExpandState : int {
    Collapsed = 0,
    Default = 1,
}

public interface ITextFilterView : INamedNode, IExpandable {
    FilterMatch ApplyTextFilter(string filter);
}

public interface IHierarchyView<T1> : ILinearTree {
    T1 SelectedNode { get; set; }
}

public interface ILinearTree {
    System.Collections.Generic.IEnumerable<INamedNode> LinearNodeCollection { get; }
    INamedNode Flatten();
}

public interface ITreeViewNode : IExpandable {
    string PersistentID { get; }
    bool IsDefaultExpanded { get; }
    event EventCallback<ITreeViewNode, System.EventArgs> NodeExpandedChangedByUser;
    ITreeViewNode Parent2 { get; }
}

public enum LogLevel2 : int
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
}

public interface IExpansionTracker : IDisposable
{
    void Track(ITreeViewNode node);
    bool IsTracking(ITreeViewNode node);
}

public interface IFilterable<T1> where T1 : class, INamedNode
{
    FilterMatch ApplyFilterToNode(T1 node);
    bool ShowAllNodes { get; }
    event EventHandler FilterChanged;
}

public struct FlagRecord
{
    public string Name;
    public bool IsEnabled;
}
