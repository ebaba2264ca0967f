// Pending (H5): Grade from the contract file Interop.cs (owner H3).
public enum Grade : int
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}
