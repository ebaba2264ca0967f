// Copy from ESPFetcher.2.cs (out of the build until H3 brings it in): a syntax tree of one version of a document.
public interface IIndexed : ISyntaxTree {
    int Index { get; }
}
