// Pending (H9): copy of the contract-file enum (ESPFetcher.2.cs); MessageBoxService's button results; the lead merges it.
public enum LogLevel3 : int
{
    Off = 0,
    Fatal = 1,
    Error = 2,
    Warn = 3,
    Info = 4,
    Debug = 5,
    Trace = 6,
    All = 7,
}
