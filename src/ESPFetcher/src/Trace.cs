/*
 * Declares a logging contract for messages, exceptions and named activities, plus an enabled flag.
 */
using System;

public interface ILogger
{
	void Log(string message, ExportFlags flags = ExportFlags.None);
	void LogException(Exception exception, string message, Availability availability = Availability.None);
	LogEntry OpenActivity(string name, int index = -1, SerializeOptions options = SerializeOptions.None);
	bool IsEnabled { get; }
}
