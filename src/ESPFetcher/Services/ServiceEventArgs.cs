using System;

/// <summary>
/// Event arguments carrying a query and the file system accessor.
/// </summary>
public class FsAccessorRequestArgs : EventArgs
{
    /// <summary>
    /// The query text.
    /// </summary>
    public string Query;
    /// <summary>
    /// The provider flag.
    /// </summary>
    public Flag Provider;
    /// <summary>
    /// The current file system accessor.
    /// </summary>
    public IFormatter FsAccessor;
}
