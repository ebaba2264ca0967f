using System.Collections.Generic;

// A node of a document outline (snippet merging, outline presenters).
public class OutlineNode
{
    public EditorFeatures Flags;
    public readonly NodeList Children = new NodeList();

    public class NodeList
    {
        public readonly List<OutlineNode> Nodes = new List<OutlineNode>();
        public IEnumerable<OutlineNode> Items => Nodes;
    }
}
