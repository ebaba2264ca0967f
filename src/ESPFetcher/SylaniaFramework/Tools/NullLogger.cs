/*
 * ILogger that discards everything. IsEnabled is false, the logging calls do nothing, and
 * OpenActivity returns null, so callers must handle a null entry.
 */
using System;

public class NullLogger : ILogger
{
    public bool IsEnabled => false;

    public void LogException(Exception ex, string sMessage, Availability eAvailability = Availability.None)
    { }

    public void Log(string sMessage, ExportFlags eFlags = ExportFlags.None)
    { }

    public LogEntry OpenActivity(string sName, int iId = -1, SerializeOptions eOptions = SerializeOptions.None)
    {
        return null;
    }
}
