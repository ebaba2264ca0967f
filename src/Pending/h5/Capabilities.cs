// Pending (H5): Capabilities from the contract file ESPFetcher.2.cs (owner H3); AsyncFileWriter.cs (PersistedStoreAttribute, needed by EnumParser/KeyChord.Parse) uses it.
public enum Capabilities : int {
    None = 0,
    Read = 1,
    Write = 2,
    Seek = 4,
    Append = 8,
}
