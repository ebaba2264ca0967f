// Pending (H15): OpenState from the contract file Interop.cs (owner H3). What ICompletionProvider.Complete returns.
public struct OpenState
{
    public JobState Handle;
    public int Count;
    public bool IsOpen;
}
