// Pending (H6 owns DataCollection<T>): what SerializationHelper.OpenCollection uses.
using System;

public class DataCollection<T> where T : new()
{
    public readonly string Path;
    public readonly Capabilities Fallback;

    public DataCollection(string path, Capabilities fallback)
    {
        Path = path;
        Fallback = fallback;
    }
}
