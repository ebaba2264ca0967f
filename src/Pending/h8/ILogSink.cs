// Pending (H2 owns ILogSink): the member EclipseProject calls.
using System;

public interface ILogSink
{
    void WriteError(Exception exception, string message);
}
