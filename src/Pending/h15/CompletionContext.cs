// Pending (H15): CompletionContext from the contract file Interop.cs (owner H3). FileSelector and FolderSelector implement it.
public interface CompletionContext
{
    IFormatter LookupFSAccessor();
    IVisitor LookupPathTransformer();
}
