// Pending (H17): NodeFlags from the contract file Interop.cs (owner H3), as declared there.
[System.Flags]
public enum NodeFlags : int
{
    None = 0,
    Primary = 1,
    Secondary = 2,
}
