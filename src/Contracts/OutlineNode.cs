using System.Collections.Generic;

// A node of a document outline (snippet merging, outline presenters, scoped tree builder).
// The constructor from a syntax item and its Location/Coordinates are in WaitingMembers.cs.
public partial class OutlineNode
{
    public OutlineNode Parent;
    public EditorFeatures Flags;
    public SymbolDisplay Identity;
    public readonly NodeCollection Children = new NodeCollection();

    // The qualified name of this node, from the outermost node down.
    public QualifiedTypeName GetPath()
    {
        var segments = new List<QualifiedTypeName.NameSegment>();
        for (var node = this; node != null; node = node.Parent)
            if (node.Identity != null)
                segments.Insert(0, new QualifiedTypeName.NameSegment(node.Identity));
        return new QualifiedTypeName { Segments = segments.ToArray() };
    }
}
