// Pending: H2's IOperationContext (src/Core/Logging/IOperationContext.cs.pending), compiled here until the contract files are in.
using System;

/// <summary>A tracked operation: reports progress and debug lines, holds the error it ended with; disposing it ends the operation.</summary>
public interface IOperationContext : IProgressSink, IDisposable
{
    void ReportDebugLine(string text, LogLevel level = LogLevel.Debug);
    void AttachException(Exception ex, string context = null);
}
