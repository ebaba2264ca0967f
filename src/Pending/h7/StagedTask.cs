// Pending (H7): minimal copy of StagedTask (SettingsDocument.cs, out of the build): the members FileDownloader
// and CommandRunner reach through ProgressExtensions. The lead merges it.
using System.Collections.Generic;

public class StagedTask
{
	private double progress = -1d;
	private string progressSummary;
	private List<StagedTask.LogEntry> pendingEntries = new List<StagedTask.LogEntry>();

	public void AddMessage(string text, LogLevel level = LogLevel.Debug)
	{
		lock (this.pendingEntries) pendingEntries.Add(new LogEntry(text, level));
	}

	public void SetProgress(double progress, string summary = null)
	{
		this.progress = progress;
		this.progressSummary = summary;
	}

	public double Progress { get => this.progress; set { this.progress = value; } }
	public string ProgressSummary { get => this.progressSummary; }

	public struct LogEntry { public string Text; public LogLevel Level; public LogEntry(string text, LogLevel level) { this.Text = text; this.Level = level; } }
}
