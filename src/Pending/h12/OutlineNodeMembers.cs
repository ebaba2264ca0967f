using ZalmeZa.Editor.Coordinates;

// The OutlineNode members src/Contracts/WaitingMembers.cs holds under #if CONTRACT_MEMBERS, live now that
// ISyntaxItem and OutlineDocument are in the build (drop one of the two when the contract members are switched on).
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
        if (target != null)
        {
            Flags = target.Kind;
            Identity = target.Scope;
        }
    }

    public TextRange2 Location => Target?.Owner ?? TextRange2.Invalid;

    public SourceCoordinates Coordinates => Target?.Position ?? SourceCoordinates.Invalid;
}
