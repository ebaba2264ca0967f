using System;
using System.IO;

/// <summary>A path as the file system helpers take it: on Windows in the \\?\ form that lifts the MAX_PATH limit.</summary>
public struct LongPath
{
    public readonly string Path;

    LongPath(string path)
    {
        Path = path;
    }

    /// <summary>Any path (relative, with / or \): made absolute and, on Windows, prefixed with \\?\.</summary>
    public static LongPath FromAnyPath(string path)
    {
        path = System.IO.Path.GetFullPath(path);
        // "C:\a" becomes "\\?\C:\a", and "\\server\share" becomes "\\?\UNC\server\share".
        if (OperatingSystem.IsWindows() && !path.StartsWith(@"\\?\"))
            path = path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
        return new LongPath(path);
    }

    /// <summary>A path already in the raw form (as <see cref="ContainerSlot.Key"/> reports it).</summary>
    public static LongPath FromRawPath(string path) => new LongPath(path);

    public override string ToString() => Path;
}

/// <summary>An entry that <see cref="FileSystemHelpers.DeleteTree"/> could not delete: its raw path and why.
/// Holder is <see cref="JobState2.Running"/> if the entry is in use (it can still be moved away),
/// <see cref="JobState2.Paused"/> if access to it is denied.</summary>
public struct ContainerSlot
{
    public string Key;
    public JobState2 Holder;
}

public static class FileSystemHelpers
{
    public enum rk8
    {
        None = 0,
        /// <summary>Replace an existing target.</summary>
        yke = 1,
    }

    /// <summary>Deletes a file or a directory tree (read-only entries included). Each entry that can't be deleted is
    /// reported to <paramref name="onFailure"/>; the rest of the tree is still deleted.</summary>
    public static void DeleteTree(LongPath path, Action<ContainerSlot> onFailure)
    {
        // A path that does not exist is ignored without any failure report.
        if (Directory.Exists(path.Path))
        {
            bool childFailed = false;
            // The contents of reparse points are not walked, so only the link itself is deleted.
            if ((File.GetAttributes(path.Path) & FileAttributes.ReparsePoint) == 0)
            foreach (var entry in Directory.GetFileSystemEntries(path.Path))
                DeleteTree(LongPath.FromRawPath(entry), slot => { childFailed = true; onFailure(slot); });
            // A directory with an undeletable child is not attempted. Only the child's failure is
            // reported.
            if (!childFailed)
                DeleteEntry(path.Path, true, onFailure);
        }
        else if (File.Exists(path.Path))
            DeleteEntry(path.Path, false, onFailure);
    }

    static void DeleteEntry(string path, bool isDirectory, Action<ContainerSlot> onFailure)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // Deleting a read-only entry fails, so the flag is cleared first.
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            if (isDirectory)
                Directory.Delete(path);
            else
                File.Delete(path);
        }
        catch (UnauthorizedAccessException)
        {
            onFailure(new ContainerSlot { Key = path, Holder = JobState2.Paused });
        }
        catch (IOException)
        {
            onFailure(new ContainerSlot { Key = path, Holder = JobState2.Running });
        }
    }

    /// <summary>Moves a file or directory.</summary>
    public static void Move(LongPath source, LongPath target, rk8 flags)
    {
        // Directories are never replaced. The flag applies only to files.
        if (Directory.Exists(source.Path))
            Directory.Move(source.Path, target.Path);
        else
            File.Move(source.Path, target.Path, (flags & rk8.yke) != 0);
    }
}
