// Pending (H5): AccessMode from the contract file ESPFetcher.2.cs (owner H3). Comparers.ActiveMode: None = Windows, Read = Linux, Write = macOS.
public enum AccessMode : int {
    None = 0,
    Read = 1,
    Write = 2,
}
