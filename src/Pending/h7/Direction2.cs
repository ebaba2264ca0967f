// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs); the lead merges it.
public enum Direction2 : int
{
    Forward = 0,
    Backward = 1,
}
