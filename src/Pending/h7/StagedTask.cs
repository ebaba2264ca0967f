// Pending (H7): minimal copy of StagedTask (SettingsDocument.cs, out of the build): the members FileDownloader,
// CommandRunner (through ProgressExtensions) and ThreadEngine.cs use, in the first commit's words; H9 added the stages
// (title and stages, Create, ReplaceStage, SetPendingReview) the ESP-IDF manager uses. The lead merges it.
using System.Collections.Generic;

public class StagedTask
{
	private ThrottledAction throttle;
	private double progress = -1d;
	private string progressSummary;
	private StatusReport reviewMessage;
	private List<StagedTask.LogEntry> pendingEntries = new List<StagedTask.LogEntry>();
	private readonly string title;
	private Stage3[] observableStages;
	private Stage3 currentStage;
	private StatusReport pendingReview;
	private List<Stage3> stages = new List<Stage3>();

	public StagedTask() : this(null, null) { }

	public StagedTask(string title, Stage3[] stages)
	{
		this.title = title;
		foreach (var stage in stages ?? new Stage3[0])
		{
			stage.Attach(this);
			this.stages.Add(stage);
		}
		this.UpdateObservableStages();
	}

	public static StagedTask Create(string title, params Stage3[] stages) => new StagedTask(title, stages);
	public static StagedTask Create(string title, IEnumerable<Stage3> stages) => new StagedTask(title, System.Linq.Enumerable.ToArray(stages));

	public string Title { get => this.title; }
	public Stage3[] ObservableStages { get => this.observableStages; private set { this.observableStages = value; } }
	private void UpdateObservableStages() { lock (this.stages) ObservableStages = this.stages.ToArray(); }

	internal void OnStageStatusChanged(Stage3 stage, Stage3.StageStatus status)
	{
		if (status == Stage3.StageStatus.Running)
			if (stage != currentStage) { currentStage?.EndIfRunning(); currentStage = stage; }
	}

	internal void AddException(Stage3 stage, System.Exception exception)
	{
		var report = StatusReport.BuildReport(exception, null) ?? "";
		lock (this.pendingEntries)
			foreach (var line in report.Split('\n'))
				this.pendingEntries.Add(new LogEntry(line, LogLevel.Info));
		throttle?.Step(false);
	}

	public void SetPendingReview(StatusReport report) => this.pendingReview = report;

	public void ReplaceStage(Stage3 stage, Stage3[] replacements)
	{
		lock (stages)
		{
			int i = stages.IndexOf(stage);
			if (i < 0) return;
			stages.RemoveAt(i);
			foreach (var r in replacements)
				r.Attach(this);
			stages.InsertRange(i, replacements);
			UpdateObservableStages();
		}
	}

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
		else if (this.pendingReview != null)
			ReviewMessage = this.pendingReview;
	}

	public StatusReport ReviewMessage { get => this.reviewMessage; private set { this.reviewMessage = value; } }

	public struct LogEntry { public string Text; public LogLevel Level; public LogEntry(string text, LogLevel level) { this.Text = text; this.Level = level; } }
}
