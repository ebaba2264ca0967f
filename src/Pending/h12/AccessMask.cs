using System;

// Copy from Interop.cs (out of the build until H3 brings it in).
[Flags]
public enum AccessMask : int
{
    None = 0,
    Read = 1,
    Write = 2,
}
