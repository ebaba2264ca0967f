// Pending (H7): minimal copy of the contract-file type (Interop.cs); the lead merges it.
public interface IFileStore
{
    void SetTimestamp(string path, System.DateTime time);
    System.IO.Stream OpenRead(string path);
    void Truncate(string path, long offset, long length);
    void SetAccessTime(string path, System.DateTime time);
}
