// Pending (H19): IProjectDocument from the contract file ESPFetcher.2.cs (owner H3/H16); only the type, for
// IWorkspace2.Plugins. Delete once ESPFetcher.2.cs is in the build.
public interface IProjectDocument {
    string Name { get; }
    ZalmeZa.Documents.DocumentPath Path { get; }
}
