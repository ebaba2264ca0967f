/*
 * Extension helpers that send status, exceptions, timings and message-sender lookups through a
 * host's SystematicNode and its Data.StatusReporter, and open documents with a type chosen from
 * the path. Null-conditional chains make the reporting helpers do nothing when the host or any
 * link in that chain is null.
 */
using System;
using Dravidor.ObjectSystem;

public static class CommandExtensions
{
	public static IMessageSender GetMessageSender(this DocumentHost host)
	{
		if (host == null)
			return null;
		return host.SystematicNode?.Data.GetSender(new CommandContext(host.SystematicNode, null));
	}

	public static void ReportStatus<T>(this DocumentHost host, T status, string message, Stage2 stage = Stage2.None) where T : Enum
	{
		if (host != null)
			host.SystematicNode?.Data?.StatusReporter?.ReportStatus(host.SystematicNode, status, message, stage);
	}

	public static void ReportException(this DocumentHost host, Exception exception, string message)
	{
		if (host != null)
			host.SystematicNode?.Data?.StatusReporter?.ReportException(host.SystematicNode, message, exception, Availability.None);
	}

	/// <summary>
	/// Reads the clock now and reports only when the returned object is disposed, so the timed work
	/// belongs in a using block; "Load" taking 153.4 ms reports "Load - 153ms".
	/// </summary>
	public static IDisposable TimeOperation<T>(this DocumentHost host, T key, string operation) where T : Enum
	{
		DateTime startTime = DateTime.Now;
		return new ActionDisposable(() => host.ReportStatus(key, string.Format("{0} - {1:f0}ms", operation, (DateTime.Now - startTime).TotalMilliseconds)));
	}

	public static void LogException(this DocumentHost host, Exception exception)
	{
		if (host != null)
			host.SystematicNode?.Data?.StatusReporter?.LogException(exception);
	}

	public static IEnumSink<T> GetStatusTracker<T>(this DocumentHost host, T key = default(T)) where T : Enum
	{
		if (host == null)
			return null;
		return host.SystematicNode?.Data?.StatusReporter?.GetStatusTracker(host.SystematicNode, key);
	}

	public static IDocumentManager OpenDocumentForPath(this IDocumentRegistry registry, string path)
	{
		// When Layout is null, a null document type is passed instead of one looked up from the
		// path.
		return registry.OpenDocument(path, registry.Layout?.DocumentTypes.FindForPath(path));
	}

	public static IDocumentManager OpenForPath(this IDocumentOpener opener, string path)
	{
		return opener.Open(path, opener.Layout?.DocumentTypes.FindForPath(path));
	}

	public static CommandInvocation CreateInvocation(this INode2 node, ISystematicCommandTarget target, DispatchMode mode = DispatchMode.Default)
	{
		return node.Layout?.CreateInvocation(node, target, mode);
	}
}
