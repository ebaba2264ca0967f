using System.Collections.Generic;

// The children of an OutlineNode.
public class NodeCollection
{
    /// <summary>
    /// Kept in insertion order, so each child's index is its position here.
    /// </summary>
    public readonly List<OutlineNode> Nodes = new List<OutlineNode>();
    public IEnumerable<OutlineNode> Items => Nodes;
    public IEnumerable<OutlineNode> PrimaryChildNodeSet => Nodes;
    public bool HasNodes => Nodes.Count > 0;
    public bool HasSubNodes => Nodes.Count > 0;
}
