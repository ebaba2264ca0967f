using System.Collections.Generic;

// A node of a document outline (snippet merging, outline presenters, scoped tree builder).
// The constructor from a syntax item and its Location/Coordinates are in OutlineNodeMembers.cs.
public partial class OutlineNode
{
    public OutlineNode Parent;
    public EditorFeatures Flags;
    public SymbolDisplay Identity;
    public readonly NodeCollection Children = new NodeCollection();

    // Icon source: the value the code model keeps for the item.
    public object Payload => Target?.Value;

    public TextRange2 Range => Location;

    public string GetPathText() => GetPath().ToString();

    public bool Matches(QualifiedTypeName name) => QualifiedTypeName.AreEqual(GetPath(), name);

    public override string ToString() => Identity?.QualifiedText ?? "(node)";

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
