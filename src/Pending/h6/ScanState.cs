// Pending copy (H6) of the declaration in Interop.cs (contract file, H3).
public enum ScanState : int
{
    None = 0,
    Some = 1,
}
