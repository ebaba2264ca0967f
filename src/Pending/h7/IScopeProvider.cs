// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs); the lead merges it.
public interface IScopeProvider : IActivatable2
{
    System.IDisposable BeginScope(System.Action action, bool immediate = false);
}
