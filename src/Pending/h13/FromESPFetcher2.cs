// Pending (H3 owns the contract files): the smallest copies of the declarations in src/ESPFetcher.2.cs that the
// symbol index (SymbolSearchService.cs) and NodeBoundObject.cs use. Delete this file when ESPFetcher.2.cs is in the build.
public interface IStreamSource {
    bool CanRead { get; }
    bool CanWrite { get; }
    void Load(System.IO.Stream stream);
}

public interface IRenderFactory {
    IBinarySerializer Create(StreamLength length);
}

public interface IBinarySerializer : System.IDisposable {
    void Initialize(ByteSlice data);
    void Save(System.IO.BinaryWriter writer);
}

public interface IDocumentGroup : IHasPosition {
    ZalmeZa.Documents.DocumentPath[] Paths { get; }
}

public interface ISessionHost : System.IDisposable {
    bool IsReady { get; }
    IProjectCatalog GetCatalog();
    void Close();
}

public interface IProjectCatalog : System.IDisposable {
    IFileWatcher Load();
    ZalmeZa.Documents.DocumentPath[] FindDocuments(FileKey key);
    IDocumentGroup[] SearchDocuments(string text, int maxResults = int.MaxValue);
    IHasPosition[] FindChildren(IHasPosition parent, int maxResults = int.MaxValue);
    IHasPosition[] FindByName(string name, int maxResults = int.MaxValue);
    FileValidationSummary[] GetAll();
}

public interface IStartable {
    void Start();
}

public interface IDocumentManager : IDocumentRegistry, INode2 {
    void Attach(DocumentHost host);
    void Detach(DocumentHost host);
}

public interface IDocumentRegistry : INode2 {
}

public interface IComponentHost {
    IStartable CreateStarter();
}

public interface IStreamOpener : IStreamSource {
    ByteSlice Open(int index, IByteSource2 source);
}

public interface IStreamProvider : IWritableVolume, IStreamSource {
    System.IO.Stream OpenRead(int index, long length = -1L);
}

public interface IStreamProcessor : IWritableVolume, IStreamSource {
    void Process(int index, ByteSlice data);
}

[System.Flags] public enum ReadOptions : int {
    None = 0,
    Recursive = 1,
    Hidden = 2,
}



public interface IFileTimestamps {
    System.DateTime GetModified(ZalmeZa.Documents.DocumentPath path);
}
