// Pending (H9): copy of the contract-file type (ESPFetcher.2.cs): a tool an ESP-IDF checkout asks for; the lead merges it.
public interface IOutlineSource
{
    ToolKind Root { get; }
    ITextInfo[] Items { get; }
    string Title { get; }
}
