// Pending (src/ESPFetcher.2.cs): the copy the DWARF files need. Drop this file when src/ESPFetcher.2.cs is in the build.
public enum ConnectionStatus : int {
    Offline = 0,
    Connecting = 1,
    Online = 2,
}
