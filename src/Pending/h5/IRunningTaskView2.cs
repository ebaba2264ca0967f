// Pending (H5): IRunningTaskView2<T1> (owner H1); ThreadEngine's ObservableResultTask implements it.
public interface IRunningTaskView2<T1> : IRunningTaskView
{
	Outcome<T1>? Result();
}
