/// <summary>Holds the type SourceInfo.Entry (IStepProvider in ESPFetcher.2.cs names it) apart from the field
/// SourceInfo.Entry that ItemRecord reads: a class can't hold a field and a nested type of one name.</summary>
public class SourceInfoEntryHolder
{
    public struct Entry
    {
        public string Path;
        public string Code;
        public string Summary;
        public string Detail;
    }
}

/// <summary>A message found in a BSP source (an imported item): where it came from and what it says.</summary>
public class SourceInfo : SourceInfoEntryHolder
{
    public string Source;
    public new Entry Entry;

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
