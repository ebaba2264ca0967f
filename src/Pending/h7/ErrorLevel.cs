// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs); the lead merges it.
public enum ErrorLevel : int
{
    Success = 0,
    Info = 1,
    Notice = 2,
    Warning = 3,
    Error = 4,
    Fatal = 5,
    Abort = 6,
    Custom = 100,
}
