// Pending copy (H6) of the declaration in Interop.cs (contract file, H3).
public interface IKeyReceiver : IActivatable2
{
    void Dispatch();
}
