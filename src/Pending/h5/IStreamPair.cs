// Pending (H5): IStreamPair from the contract file ESPFetcher.2.cs (owner H3).
public interface IStreamPair : System.IDisposable {
    CommandStartInfo Info { get; }
    System.IO.Stream Input { get; }
    System.IO.Stream Output { get; }
    void Write(ViewSize size);
    System.Nullable<int> Read(int timeout);
}
