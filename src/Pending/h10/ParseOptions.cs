// Pending (src/ESPFetcher.2.cs): the copy the DWARF files need. Drop this file when src/ESPFetcher.2.cs is in the build.
[System.Flags] public enum ParseOptions : int {
    None = 0,
    IgnoreCase = 1,
    Multiline = 2,
}
