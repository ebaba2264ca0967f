// Pending (H6): minimal version of the H1 type (returned by DispatchContext.StartObservableTask<T>).
public interface IRunningTaskView2<T> : IRunningTaskView
{
    Outcome<T>? Result();
}
