// Pending (H2 owns LogEntry): ILogger.OpenActivity (Trace.cs, which ThreadEngine uses) returns it.
public class LogEntry
{
}
