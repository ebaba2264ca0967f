// Pending (H5): IProgressSink from the contract file ESPFetcher.2.cs (owner H3).
using System;
public interface IProgressSink {
    void ReportProgress(string text, System.Nullable<double> progress = null);
    bool AbortRequested { get; }
}
