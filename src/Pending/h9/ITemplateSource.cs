// Pending (H9): copy of the contract-file type (ESPFetcher.2.cs), for EspIdfSampleFinder; the lead merges it.
public interface ITemplateSource
{
    IIdentity[] GetItems();
    string Name { get; }
}
