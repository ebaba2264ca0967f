// Pending (H9): copy of the contract-file type (Interop.cs), what the ESP-IDF manager's context provides; the lead merges it.
public interface IRuntimeEnvironment
{
    string BaseDirectory { get; }
    string CheckoutRootDirectory { get; }
    FileDownloader Downloader { get; }
    int DownloadThreadLimit { get; }
    string ExtractorDirectory { get; }
    void UpdateDirectories(string baseDirectory, string checkoutRootDirectory);
    void LogException(System.Exception exception, string context);
    DispatchContext Invoker { get; }
}
