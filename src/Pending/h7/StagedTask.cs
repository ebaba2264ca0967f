// Pending (H7): minimal copy of StagedTask (SettingsDocument.cs, out of the build): the members FileDownloader,
// CommandRunner (through ProgressExtensions) and ThreadEngine.cs use, in the first commit's words. The lead merges it.
using System.Collections.Generic;

public class StagedTask
{
	private ThrottledAction throttle;
	private double progress = -1d;
	private string progressSummary;
	private StatusReport reviewMessage;
	private List<StagedTask.LogEntry> pendingEntries = new List<StagedTask.LogEntry>();

	internal void StartThrottle(MeldeTia.Tasks.IRunningTask task, DispatchContext context) { if (this.throttle == null) throttle = new ThrottledAction(context, 300, 10, (System.Action)this.FlushUpdates); }

	private void FlushUpdates()
	{
	}

	public void AddMessage(string text, LogLevel level = LogLevel.Debug)
	{
		lock (this.pendingEntries) pendingEntries.Add(new LogEntry(text, level));
		throttle?.Step(false);
	}

	public void SetProgress(double progress, string summary = null)
	{
		this.progress = progress;
		this.progressSummary = summary;
		throttle?.Step(false);
	}

	public double Progress { get => this.progress; set { this.progress = value; } }
	public string ProgressSummary { get => this.progressSummary; }

	internal void Finish(System.Exception exception)
	{
		throttle?.Step(false);
		progressSummary = null;
		if (exception != null)
			ReviewMessage = new StatusReport(exception);
	}

	public StatusReport ReviewMessage { get => this.reviewMessage; private set { this.reviewMessage = value; } }

	public struct LogEntry { public string Text; public LogLevel Level; public LogEntry(string text, LogLevel level) { this.Text = text; this.Level = level; } }
}
