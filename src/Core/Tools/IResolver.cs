/// <summary>
/// An object stored under a key (e.g. a file) that is loaded on demand.
/// </summary>
public interface IResolver<T> : INamedItem
{
	/// <summary>
	/// Where the object is stored (the full file path for KeyedFileStore).
	/// </summary>
	string Key { get; }
	/// <summary>
	/// The object, reloaded if the storage has changed.
	/// </summary>
	T Current { get; }
	/// <summary>
	/// Loads the object. With ScanState.None a stale copy is returned if the storage cannot be read.
	/// </summary>
	T Resolve(ScanState mode);
	/// <summary>
	/// Stores the object.
	/// </summary>
	void Save(T value);
	/// <summary>
	/// Deletes the stored object.
	/// </summary>
	void Clear();
}
