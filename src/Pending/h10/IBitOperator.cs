// Pending (src/ESPFetcher.2.cs): the copy the DWARF files need. Drop this file when src/ESPFetcher.2.cs is in the build.
public interface IBitOperator {
    ulong Rotate(ulong value, byte count);
}
