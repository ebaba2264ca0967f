// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs), for ILogger/ThreadEngine.cs; the lead merges it.
[System.Flags]
public enum Availability : int
{
    None = 0,
    Enabled = 1,
}
