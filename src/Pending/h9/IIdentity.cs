// Pending (H9): copy of the contract-file type (Interop.cs), for EspIdfSampleFinder; the lead merges it.
public interface IIdentity
{
    string Identifier { get; }
    string DisplayName { get; }
    string Describe();
}
