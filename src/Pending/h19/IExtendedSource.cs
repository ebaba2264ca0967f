// Pending (H19): IExtendedSource from the contract file Interop.cs (owner H3/H16), without Regions (ErrorLocation
// is not in the build yet), for the search results window. Delete once Interop.cs is in.
public interface IExtendedSource : INamedEntity
{
    bool IsDirty { get; }
    StatusReport Settings { get; }
    event System.EventHandler Updated;
    void Refresh();
    MultiFileResult[] Entries { get; }
}
