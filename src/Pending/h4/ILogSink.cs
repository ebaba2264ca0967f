using System;

// Pending (H2): only the member EclipseProject calls.
public interface ILogSink
{
    void WriteError(Exception exception, string message);
}
