/*
 * Gives an outline node its syntax item, owning outline document and index. It derives the node's
 * flags, identity, text range and source position from that item, with invalid values when there
 * is none.
 */
using ZalmeZa.Editor.Coordinates;

// An outline node wraps a syntax item (SemanticOutline.CreatePlaceholderNode: new OutlineNode(null, item, null, 0)).
public partial class OutlineNode
{
    public readonly ISyntaxItem Target;
    public readonly OutlineDocument Document;
    public readonly int Index;

    public OutlineNode(OutlineNode parent, ISyntaxItem target, OutlineDocument document, int index)
    {
        Parent = parent;
        Target = target;
        Document = document;
        Index = index;
        // A null item leaves Flags at None and Identity null, so the node adds no segment to
        // GetPath.
        if (target != null)
        {
            Flags = target.Kind;
            Identity = target.Scope;
        }
    }

    public TextRange2 Location => Target?.Owner ?? TextRange2.Invalid;

    public SourceCoordinates Coordinates => Target?.Position ?? SourceCoordinates.Invalid;
}
