// Pending (H5): IBufferStream from the contract file ESPFetcher.2.cs (owner H3).
using System;
public interface IBufferStream : System.IDisposable {
    int Read(byte[] buffer, int offset, int count);
    int Write(byte[] buffer, int offset, int count);
}
