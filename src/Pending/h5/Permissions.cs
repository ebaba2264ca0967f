// Pending (H5): Permissions from the contract file Interop.cs (owner H3).
using System;
public enum Permissions : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Admin = 8,
    ReadWrite = 6,
    CaseSensitive = Admin, // PathHelper.PathEquals passes it; PathUtility compares case-sensitively when Admin is set
}
