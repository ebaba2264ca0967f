// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs), for ThreadEngine.cs; the lead merges it.
public interface IServiceHost
{
    void Start();
    void Stop();
}
