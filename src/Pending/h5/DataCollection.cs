// Pending (H5): DataCollection<T1> (owner H6), only the constructor SerializationHelper.OpenCollection calls;
// SerializationUtils.cs is on the path AsyncFileWriter.cs -> EnumParser -> KeyChord.Parse.
public class DataCollection<T1> : ObjectFileCache<T1> where T1 : new()
{
    public DataCollection(string path, Capabilities flags) : base(path, flags)
    {
    }
}
