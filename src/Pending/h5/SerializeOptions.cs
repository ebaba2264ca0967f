// Pending (H2 owns the global SerializeOptions): ILogger.OpenActivity (Trace.cs) takes it.
public enum SerializeOptions
{
	None = 0,
}
