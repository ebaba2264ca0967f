// Pending (H7): minimal version of H1's IRunningTaskView2<T> (what ObservableResultTask provides); the lead merges it.
public interface IRunningTaskView2<T> : IRunningTaskView
{
    Outcome<T>? Result();
}
