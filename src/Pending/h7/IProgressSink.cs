// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs); the lead merges it.
public interface IProgressSink
{
    void ReportProgress(string text, System.Nullable<double> progress = null);
    bool AbortRequested { get; }
}
