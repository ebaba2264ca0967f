// Pending (H7): minimal copy of the contract-file type (Interop.cs), for ThreadEngine.cs; the lead merges it.
public enum Phase : int
{
    None = 0,
    First = 1,
    Second = 2,
}
