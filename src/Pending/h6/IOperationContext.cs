// Pending (H6): minimal version of the H2 type, with the members its implementers in SettingsDocument.cs and Errors.cs share.
public interface IOperationContext : IProgressSink, System.IDisposable
{
    bool AbortRequested { get; }
    void ReportDebugLine(string text, LogLevel level);
    void AttachException(System.Exception ex, string context);
}
