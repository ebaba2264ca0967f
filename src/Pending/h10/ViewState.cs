// Pending (src/ESPFetcher.2.cs): the copy the DWARF files need. Drop this file when src/ESPFetcher.2.cs is in the build.
internal enum ViewState : int {
    Hidden = 0,
    Shown = 1,
}
