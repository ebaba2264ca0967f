/// <summary>Reads one fixed-size record from a byte array</summary>
public interface IBlobReader
{
    /// <summary>Reads the record at the given offset</summary>
    object Read(byte[] data, int offset);
    /// <summary>The size of one record in bytes</summary>
    int RecordSize { get; }
}
