// Pending (H11): copy of the declaration in ESPFetcher/src/ResidentProgressItemViewModel.cs (out of the build); delete when it is in.
public interface IActivatable : IEditRequestor
{
	bool IsActive { get; }
}
