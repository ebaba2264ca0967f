// Pending (H9): minimal version of H2's INamedNode: a node of a tree model, with its display name; the lead merges it.
public interface INamedNode
{
    string Name { get; }
}
