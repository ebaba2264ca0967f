// Pending copy (H6) of the declaration in Interop.cs (contract file, H3).
public enum Phase : int
{
    None = 0,
    First = 1,
    Second = 2,
}
