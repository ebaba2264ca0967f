// Pending (src/ESPFetcher.2.cs): the copy the DWARF files need. Drop this file when src/ESPFetcher.2.cs is in the build.
public interface IQueryProvider {
    System.Collections.Generic.IEnumerable<AddressRange> Query(DebugSymbolFile.CompileUnitInfo unit, long address);
}
