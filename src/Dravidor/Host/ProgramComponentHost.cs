using System;
using MeldeTia;

/// <summary>
/// The program's component host (<see cref="IComponentHost"/>), the <see cref="INode2.Data"/> of its document manager
/// and the nodes it opens: statuses go to the status line's <see cref="OperationStatusReporter"/>, exceptions to the
/// given report (the program's <see cref="AppHost.Report(Exception)"/>), and command messages to the commands
/// registered on the target node. There is no background starter.
/// </summary>
public class ProgramComponentHost : IComponentHost, IStatusReporter
{
	readonly OperationStatusReporter _StatusLine;
	readonly Action<Exception> _Report;
	IOperationContext _Status;

	public ProgramComponentHost(OperationStatusReporter statusLine, Action<Exception> report)
	{
		_StatusLine = statusLine;
		_Report = report;
	}

	public IMessageSender GetSender(CommandContext context) => new Sender(context);
	public IStartable CreateStarter() => null;
	public IStatusReporter StatusReporter => this;
	ICommandHandler IComponentHost.Context => null;
	ILoggerScope IComponentHost.Settings => null;

	/// <summary>The status line shows the last status reported.</summary>
	public void Report(string text, double? progress = null)
	{
		if (_Status == null)
			_Status = _StatusLine.BeginTrackingProgress(text);
		_Status.ReportProgress(text, progress);
	}

	public bool IsEnabled => true;
	public void ReportStatus<T>(INode2 node, T status, string message, Stage2 stage) where T : Enum => Report(message);
	public void ReportException(INode2 node, string message, Exception exception, Availability availability) => _Report(message == null ? exception : new Exception(message, exception));
	public void LogException(Exception exception) => _Report(exception);
	public IEnumSink<T> GetStatusTracker<T>(INode2 node, T key) where T : Enum => new Tracker<T>(this);

	class Tracker<T> : IEnumSink<T> where T : Enum
	{
		readonly ProgramComponentHost _Host;
		public Tracker(ProgramComponentHost host) { _Host = host; }
		public void Report(T kind, string text) => _Host.Report(text);
	}

	/// <summary>Sends each message to the command of that name registered on the target node (its keyboard shortcut table).</summary>
	class Sender : CommandMessageSender
	{
		public Sender(CommandContext context) : base(context) { }

		public override void Send(INode2 target, string message, object[] args) => (target as IDocumentRegistry)?.KeyboardShortcuts?.Invoke(message, this, args);
	}
}
