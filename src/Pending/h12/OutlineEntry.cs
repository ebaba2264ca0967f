// Copy of H2's OutlineEntry (src/Core/Shared/ContractDependentTypes.cs.pending, waiting for the contract files).
public class OutlineEntry
{
    public readonly OutlineNode Node;
    public readonly Priority2 Kind;
    public readonly OutlineEntry[] Children;

    public OutlineEntry(OutlineNode node, Priority2 kind, OutlineEntry[] children)
    {
        Node = node;
        Kind = kind;
        Children = children;
    }

    public override string ToString() => Node?.ToString();
}
