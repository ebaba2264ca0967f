using System;
using System.IO;

/// <summary>
///     Where <see cref="SymbolCache"/> keeps its index volumes (numbered from 0, each one extending the previous).
/// </summary>
public interface IBufferWriter
{
    /// <summary>
    ///     Confirm.No: opens the existing volume for reading, or returns null if there is none.
    ///     Confirm.Yes: creates a new copy of the volume to write; it replaces the volume on <see cref="Commit"/>.
    /// </summary>
    Stream OpenStream(int volume, Confirm create);

    /// <summary>Discards the volume (unreadable, or replaced by a merged one).</summary>
    void Reserve(int volume);

    /// <summary>Makes the copy written through OpenStream(volume, Confirm.Yes) the current volume.</summary>
    void Commit(int volume);
}

/// <summary>
///     The editor's unsaved changes when a symbol query starts (see DocumentChangeTracker.CreateSnapshot).
/// </summary>
public interface IChangeSnapshot : IDisposable
{
    /// <summary>The documents changed since the snapshot was taken.</summary>
    IToolProvider Begin();

    /// <summary>The changed documents open in a visible editor when the snapshot was taken.</summary>
    DocumentInfo[] Items();
}

/// <summary>
///     When <see cref="SymbolCache"/> writes and merges index volumes.
/// </summary>
public class CacheSettings
{
    /// <summary>Number of re-indexed files kept in memory before the watcher starts writing a new volume.</summary>
    public int PendingFileLimit;

    /// <summary>Percentage of the previous volume's file count up to which newer volumes are merged into one.</summary>
    public int MergePercent;

    /// <summary>A volume with at most this percentage of valid (unchanged) files is rewritten.</summary>
    public int RewritePercent;

    /// <summary>The most files a volume after one with <paramref name="totalFiles"/> files holds before it stands alone.</summary>
    public int MaxMergedFiles(int totalFiles)
    {
        // The product is widened to long so totalFiles * MergePercent cannot overflow int. For
        // example, 1000 files at 25 percent allow 250, truncated toward zero.
        return (int)((long)totalFiles * MergePercent / 100L);
    }
}

/// <summary>
///     How a symbol reported to <see cref="IWatchSession.Report"/> occurs in the file.
/// </summary>
[Flags]
public enum ReplaceOptions
{
    /// <summary>
    /// The empty flag set; further flags combine bitwise with it.
    /// </summary>
    None = 0,
}
