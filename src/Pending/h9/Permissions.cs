// Pending (H9): copy of the contract-file enum (Interop.cs), for PathUtility (IsSubPathOf, which the ESP-IDF tool
// manager uses); the lead merges it.
[System.Flags]
public enum Permissions : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Admin = 8,
    ReadWrite = 6,
}
