// Pending (H3 owns the contract files): the smallest copies of the declarations in
// src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs that the symbol index and
// NodeBoundObject.cs use. Delete this file when Interop.cs is in the build.
using System;

public interface INode2
{
    IComponentHost Data { get; }
}



public interface IToolProvider
{
    DocumentInfo[] Tools { get; }
}

public interface IFileWatcher : IDisposable
{
    ZalmeZa.Documents.DocumentPath[] Files { get; }
    IWatchSession Open(DocumentInfo document);
    bool Contains(DocumentInfo document);
    void Reload(ByteSlice data = default);
}

public interface IByteSource2
{
    byte[] Read(long offset, int count);
}

public enum Confirm : int
{
    No = 0,
    Yes = 1,
}
