// Pending (H2 owns LogLevel): the members StagedTask/OperationStatusReporter (on the path to DispatchContext) use.
public enum LogLevel
{
	Debug,
	Info,
	Warning,
}
