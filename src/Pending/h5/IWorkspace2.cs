// Pending (H5, all members by H19): IWorkspace2 from the contract file Interop.cs (owner H3), as declared there.
public interface IWorkspace2
{
    IStreamPair Open(CommandWithEnvironment command);
    IProjectDocument[] Plugins { get; }
    IPool<GardaTec.Terminal.GlobalSmartTerminalPreferences> Preferences { get; }
    event EventCallback<IWorkspace2, TerminalEventArgs> Changed;
    void Navigate(ZalmeZa.Documents.DocumentPath path, ZalmeZa.Editor.Coordinates.SourceCoordinates? position = default);
    void Rename(string oldName, string newName);
    IFlagsProvider Lookup(ZalmeZa.Documents.DocumentPath path);
    ZalmeZa.Documents.DocumentPath Root { get; }
    ParserPipeline Parse(BatchCommand command);
    void Apply(ItemGroup group);
    void Collect(IResultSource source, System.Collections.Generic.List<INode> nodes);
    bool Exists(ZalmeZa.Documents.DocumentPath path);
    ZalmeZa.Documents.DocumentPath Normalize(ZalmeZa.Documents.DocumentPath path);
    ZalmeZa.Documents.DocumentPath Resolve(ZalmeZa.Documents.DocumentPath path, string name, AppHost host);
}
