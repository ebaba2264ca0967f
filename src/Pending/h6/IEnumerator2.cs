// Pending (H6): minimal version of the H2 type, with the members the settings files use (ChunkHostBase.ChunkRegistration<T>).
public interface IEnumerator2<T>
{
    T Current { get; }
    int Index { get; }
    string Key { get; }
    event EventCallback<IEnumerator2<T>, IndexedValueEventArgs<T>> Moved;
}
