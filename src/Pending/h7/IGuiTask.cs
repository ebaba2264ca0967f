// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs), for ThreadEngine.cs; the lead merges it.
public interface IGuiTask : System.IDisposable
{
    bool NeedsGUIThreadCompletion { get; }
    void CompleteFromGUIThread();
    void Run(IKeyReceiver receiver);
}
