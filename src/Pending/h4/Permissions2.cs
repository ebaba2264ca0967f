// Pending (H3, contract file src/ESPFetcher.2.cs), as declared there; EclipseProject uses it.
[System.Flags] public enum Permissions2 : int {
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
}
