// Pending (H5): IGuiTask from the contract file ESPFetcher.2.cs (owner H3).
using System;
public interface IGuiTask : System.IDisposable {
    bool NeedsGUIThreadCompletion { get; }
    void CompleteFromGUIThread();
    void Run(IKeyReceiver receiver);
}
