/// <summary>A message found in a BSP source (an imported item): where it came from and what it says.</summary>
public class SourceInfo
{
    public string Source;
    public EntryData Entry;

    public struct EntryData
    {
        public string Path;
        public string Code;
        public string Summary;
        public string Detail;
    }

    /// <summary>Where a log sink sends its entries (named by ILogSink2 and the block-store connection in Interop.cs).</summary>
    public struct Endpoint
    {
        public string Address;
    }
}

/// <summary>What a component id means: shown title, description and the pattern valid values follow.</summary>
public class ComponentDefinition
{
    public string Title;
    public string Description;
    public string ValidationPattern;
}
