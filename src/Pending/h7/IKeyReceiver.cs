// Pending (H7): minimal copy of the contract-file type (Interop.cs), for ThreadEngine.cs; the lead merges it.
public interface IKeyReceiver : IActivatable2
{
    void Dispatch();
}
