using System.Collections.Generic;

// A node of a document outline (snippet merging, outline presenters, scoped tree builder).
public class OutlineNode
{
    public OutlineNode Parent;
    public EditorFeatures Flags;
    public readonly NodeList Children = new NodeList();

    public class NodeList
    {
        public readonly List<OutlineNode> Nodes = new List<OutlineNode>();
        public IEnumerable<OutlineNode> Items => Nodes;
        public IEnumerable<OutlineNode> pgc => Nodes;
    }
}
