// A node of a filterable tree view model (members as in H2's src/Core/Trees/TreeNodeContracts.cs.pending).
// Note: IsLeaf (from IExpandable) means "is expanded".
public interface INamedNode : IExpandable
{
    string Name { get; }
    /// <summary>Index of the node in the flattened (visible) node list.</summary>
    int NodeIndex { get; set; }
    bool IsFilteredOut { get; set; }
    bool IsHidden { get; }
    bool HasChildren { get; }
    void Attach(IAnalyzer owner);
    /// <summary>Returns the child nodes; with load false, returns null if the children were never loaded.</summary>
    INamedNode[] GetChildNodes(bool load);
}
