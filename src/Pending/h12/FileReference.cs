// Copy from ESPFetcher.2.cs (out of the build until H3 brings it in).
public struct FileReference {
    public ResourceInfo Position;
    public string Path;
}
