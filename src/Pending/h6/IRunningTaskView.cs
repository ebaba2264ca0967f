// Pending (H6): minimal version of the H1 type (ThreadEngine.cs ObservableResultTask<T> implements it).
public interface IRunningTaskView : MeldeTia.Tasks.IRunningTask
{
    StagedTask Progress { get; }
    event System.EventHandler Completed;
    bool Cancel2();
}
