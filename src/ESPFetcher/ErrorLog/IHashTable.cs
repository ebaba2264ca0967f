using System.IO;

/// <summary>
///     A table of values interned under integer IDs, stored as a chain of volumes (see <see cref="VolumeFactory"/>).
///     ID 0 is the empty value. <see cref="FirstId"/> is the first ID this volume holds (the IDs below it are in the
///     hosted, older volumes), <see cref="EndId"/> is one past its last ID. <see cref="IStreamSource.Load(Stream)"/> writes the volume.
/// </summary>
public interface IHashTable<T> : IStreamSource
{
    /// <summary>Finds the ID of a value (Backward: also in the older volumes), adding it if missing and allowed; -1 if not found.</summary>
    int GetOrAddId(T value, Direction direction, bool addIfMissing, out bool addedEntry);

    /// <summary>The value with the given ID, or the default value if no volume in reach holds it.</summary>
    T GetValue(int id, Direction direction);

    int FirstId { get; }

    /// <summary>
    /// EndId - FirstId is the number of IDs this volume holds; the two are equal when it holds
    /// none.
    /// </summary>
    int EndId { get; }
}
