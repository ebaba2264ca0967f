// Pending (H7): minimal version of H2's IOperationContext (members ArchiveExtractor uses); the lead merges it.
public interface IOperationContext
{
    bool AbortRequested { get; }
    void ReportDebugLine(string text, LogLevel level);
    void AttachException(System.Exception ex, string context);
}
