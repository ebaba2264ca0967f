// Pending (H5): IRunningTaskView (owner H1); ThreadEngine's ObservableResultTask implements it.
public interface IRunningTaskView : MeldeTia.Tasks.IRunningTask
{
}
