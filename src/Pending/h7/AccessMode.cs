// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs), for Comparers (StringSetComparer.cs); the lead merges it.
public enum AccessMode : int
{
    None = 0,
    Read = 1,
    Write = 2,
}
