// Pending (H7): minimal copy of ILogger (ESPFetcher/src/Trace.cs, out of the build): the member ThreadEngine.cs uses.
// The lead merges it.
using System;

public interface ILogger
{
	void LogException(Exception exception, string message, Availability availability = Availability.None);
}
