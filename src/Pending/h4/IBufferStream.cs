// Pending (H3, contract file src/ESPFetcher.2.cs), as declared there. Needed by src/repo/Help_Browser/StreamExtensions.cs
// (IoExtensions) -> src/System/ImageObjectPool.cs (StringTableBuilder) -> src/ESPFetcher/kernel_entry.cs (ProcedureInfo).
public interface IBufferStream : System.IDisposable {
    int Read(byte[] buffer, int offset, int count);
    int Write(byte[] buffer, int offset, int count);
}
