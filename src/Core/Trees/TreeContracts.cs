using System.Collections.Generic;

// Contracts of the tree models (NodeTree, NodeTreeModel<T>/FilteredNodeTree<T>, NodeBase<T>, ObservableTreeList<T>).

/// <summary>Something that carries a state object for its owner (e.g. a per-view payload attached to a tree).</summary>
public interface IHasState
{
    object State { get; set; }
}

/// <summary>A node that holds child nodes of type <typeparamref name="T"/>.</summary>
public interface IChildContainer<T>
{
}

public enum ViewportMode
{
    /// <summary>Items are appended to the list.</summary>
    Scrolling,
    /// <summary>The list is replaced.</summary>
    Fixed,
}

/// <summary>Identifies the source of a selection change (user, program, update scheduler...).</summary>
public interface ISemanticTreeModel
{
}

[System.Flags]
public enum ParseFlags
{
    None = 0,
    /// <summary>The match applies to the whole subtree: children are not filtered on their own.</summary>
    Strict = 1,
    /// <summary>The ancestors of a match are shown (and expanded).</summary>
    Lenient = 2,
}
