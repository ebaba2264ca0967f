// Pending (H9): copy of Stage3 (SettingsDocument.cs, out of the build): one stage of a StagedTask; the lead merges it.
public class Stage3 : NotifyingModel
{

	public StageStatus Status { get => this.status; private set { this.status = value; RaisePropertyChanged("Status"); task?.OnStageStatusChanged(this, value); } }
	string name; public string Name { get => this.name; set { this.name = value; this.RaisePropertyChanged("Name"); } }
	private StagedTask task;
	private bool hasWarnings;

	public Stage3(string name) { Name = name; }

	public void Begin() => Status = Stage3.StageStatus.Running;
	public void End() { if (status == StageStatus.Running) Status = hasWarnings ? StageStatus.HasWarnings : StageStatus.Succeeded; }
	public void Fail(System.Exception exception) { this.Status = Stage3.StageStatus.Failed; if (exception != null) this.task?.AddException(this, exception); }
	public System.IDisposable BeginScope() { Begin(); return new ActionDisposable(this.End); }
	internal void Attach(StagedTask task) { this.task = task; }
	internal void EndIfRunning() { if (status == StageStatus.Running) End(); }

	public void Skip() => Status = Stage3.StageStatus.Skipped;

	public void MarkWarning(string text) => hasWarnings = true;

	public enum StageStatus { Queued, Skipped, Running, Succeeded, HasWarnings, Failed };
	private StageStatus status;
}
