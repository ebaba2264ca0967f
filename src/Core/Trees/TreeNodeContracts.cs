using System.Collections.Generic;

// Contracts of the tree models (NodeTree, NodeTreeModel<T>/FilteredNodeTree<T>, NodeBase<T>, ObservableTreeList<T>).

/// <summary>The owner of a <see cref="NodeTree"/>: receives the selected node.</summary>
public interface IHasSetting
{
    TreeNode Setting { get; set; }
}

/// <summary>A node of a filterable tree view model.</summary>
public interface INamedNode : IExpandable
{
    string Name { get; }
    /// <summary>Index of the node in the flattened (visible) node list.</summary>
    int NodeIndex { get; set; }
    bool IsFilteredOut { get; set; }
    bool IsHidden { get; }
    bool HasChildren { get; }
    void Attach(IAnalyzer owner);
    /// <summary>Returns the child nodes; with <paramref name="load"/> false, returns null if the children were never loaded.</summary>
    INamedNode[] GetChildNodes(bool load);
}

/// <summary>The model that owns the nodes: told about changes, and keeps the flattened node information.</summary>
public interface IAnalyzer : IHasState
{
    void Analyze(NodeChangeArgs args);
    System.IDisposable Begin(bool forceUpdate = false);
    /// <summary>The current text filter of the model, if any.</summary>
    string Kind { get; }
    NodeInfo GetNode(int index);
}

public interface IObservableList<T> : IList<T>
{
    event EventCallback<IObservableList<T>, NodeChangeArgs> Changed;
    /// <summary>
    /// The T1 : T constraint lets a sequence of a derived type be added without a cast, e.g. an
    /// IEnumerable&lt;Derived&gt; into an IObservableList&lt;Base&gt;.
    /// </summary>
    void AddRange<T1>(IEnumerable<T1> items) where T1 : T;
    void InsertRange<T1>(int index, IEnumerable<T1> items) where T1 : T;
    void Sort(System.Comparison<T> comparison);
}

/// <summary>The scheduler through which deferred nodes apply their child list changes.</summary>
public interface IDocumentList<T> where T : class, INamedNode
{
    /// <summary>Lock guarding the node lists.</summary>
    object NodesLock { get; }
    /// <summary>Lock guarding the pending updates.</summary>
    object PendingUpdatesLock { get; }
    void ScheduleRefresh(IRefreshable2<T> node);
}
