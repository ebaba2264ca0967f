// Pending (H7): minimal version of H1's IRunningTaskView (what ObservableResultTask provides); the lead merges it.
public interface IRunningTaskView : MeldeTia.Tasks.IRunningTask
{
    event System.EventHandler Completed;
    StagedTask Progress { get; }
    bool Cancel2();
}
