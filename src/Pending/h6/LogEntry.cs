// Pending (H6): minimal version of the H2 type; ILogger.OpenActivity returns it and callers dispose it (using).
public class LogEntry : System.IDisposable
{
    public virtual void Dispose()
    {
    }
}
