using System;

// Raised by ExtractionWriter when an entry's path is too long to create; AbortRequested skips the entry.
public class PathTooLongEventArgs : EventArgs
{
    public string Path;
    public bool Directory;
    public bool AbortRequested;
}
