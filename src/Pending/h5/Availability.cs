// Pending (H5): Availability from the contract file ESPFetcher.2.cs (owner H3).
using System;
[System.Flags] public enum Availability : int {
    None = 0,
    Enabled = 1,
}
