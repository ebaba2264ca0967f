using System;

/// <summary>A tracked operation: reports progress and debug lines, holds the error it ended with; disposing it ends the operation.</summary>
public interface IOperationContext : IProgressSink, IDisposable
{
    void ReportDebugLine(string text, LogLevel level = LogLevel.Debug);
    void AttachException(Exception ex, string context = null);
}
