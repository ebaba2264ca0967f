// Pending (H5): IWorkspace2 from the contract file Interop.cs (owner H3), only the member PathPromptExtensions uses.
public interface IWorkspace2
{
    bool Exists(ZalmeZa.Documents.DocumentPath path);
}
