// Pending (H15): JobState from ESPFetcher/src/Helpers.cs (out of the build). OpenState.Handle.
public enum JobState
{
	Pending,
	Running,
	Done,
	Failed
}
