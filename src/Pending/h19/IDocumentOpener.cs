// Pending (H19): IDocumentOpener from the contract file ESPFetcher.2.cs (owner H3/H16), the return type of
// IDocumentRegistry.OpenFolder. Delete once ESPFetcher.2.cs is in the build.
public interface IDocumentOpener : INode2 {
    IDocumentManager Open(string path, ICommandRouter router = null);
}
