// Pending (H5): IPathHolder from the contract file Interop.cs (owner H3).
using System;
public interface IPathHolder
{
    VirtualFolder Root { get; }
    string Path { get; }
    void Assign(VirtualFolder root, string path);
}
