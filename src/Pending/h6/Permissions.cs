// Pending copy (H6) of the declaration in Interop.cs (contract file, H3), plus CaseSensitive (PathHelper.PathEquals): PathUtility treats Admin as "case-sensitive".
public enum Permissions : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Admin = 8,
    ReadWrite = 6,
    CaseSensitive = Admin,
}
