// Pending: copy of H2's declaration in Core/ObjectSystem/CommandTypes.cs.pending (waits for IDocumentRegistry in the
// contract files); EditorDocument attaches to its host's node through it. Delete when that file is compiled.
/// <summary>An object bound to a node of the document/object system (tool windows, editors, sessions).</summary>
public interface DocumentHost
{
    IDocumentRegistry SystematicNode { get; }
}
