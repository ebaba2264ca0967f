// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs); the lead merges it.
public interface IScriptSession : System.IDisposable
{
    bool Poll();
    void Write(string text);
    void Flush();
    bool IsAlive { get; }
}
