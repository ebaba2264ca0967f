// Pending (H5): ExportFlags from the contract file ESPFetcher.2.cs (owner H3).
using System;
[System.Flags] public enum ExportFlags : int {
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
}
