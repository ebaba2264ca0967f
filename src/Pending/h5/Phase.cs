// Pending (H5): Phase from the contract file Interop.cs (owner H3).
public enum Phase : int
{
    None = 0,
    First = 1,
    Second = 2,
    LowPriority = 4,
}
