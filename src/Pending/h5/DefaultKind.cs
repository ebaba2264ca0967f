// Pending (H5): DefaultKind from the contract file Interop.cs (owner H3).
using System;
public enum DefaultKind : int
{
    Default = 0,
}
