// Pending (H19): IAnnotationModel, IItemSource, IBreakpointHost and IPathResolver2 from the contract files
// (Interop.cs, ESPFetcher.2.cs; owner H3/H16). Delete once those are in the build.
public interface IAnnotationModel
{
    void Apply(AnnotationUpdate update);
    event PairHandler<IAnnotationModel, IItemSource> DocumentChanged;
    event PairHandler<IAnnotationModel, IBreakpointHost> SelectionChanged;
    IItemSource Anchor { get; }
    IBreakpointHost Focus { get; }
}

public interface IItemSource {
    IPathResolver2 Provider { get; }
    SourceItem[] ReadItems(ref int position);
    IItemSession Session { get; }
    void Refresh();
    bool IsBusy { get; }
    event System.EventHandler Changed;
}

public interface IBreakpointHost {
    StatusReport Owner { get; }
    bool CanHandle(int value);
}

public interface IPathResolver2 {
    string Root { get; }
    string Resolve(FileKey key, ExtraFlags flags);
}

[System.Flags]
public enum ExtraFlags : int
{
    None = 0,
    Enabled = 1,
}
