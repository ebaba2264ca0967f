// Pending: the smallest copy of src/CommandExtensions.cs (out of the build until the contract files are in) that
// SymbolSearchService.cs uses. The real ReportException hands the error to the node's status reporter, which the
// pending contract copies don't have; this copy traces it. Delete this file when CommandExtensions.cs is in the build.
using System;

public static class CommandExtensions
{
	public static void ReportException(this DocumentHost host, Exception exception, string message)
	{
		if (host != null)
			System.Diagnostics.Trace.TraceError("{0}: {1}", message, exception);
	}
}
