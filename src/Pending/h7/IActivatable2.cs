// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs); the lead merges it.
public interface IActivatable2
{
    bool IsActive { get; }
}
