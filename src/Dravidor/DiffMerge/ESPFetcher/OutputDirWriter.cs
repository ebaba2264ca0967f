/*
 * Writes extracted archive entries below a base directory. Every path goes through ResolvePath,
 * which converts separators and applies the optional rewrite handler. It returns null for rooted
 * paths or paths that climb above the base, and callers then skip the entry. CreateFile also skips
 * case-only duplicates, files the SkipRequested handler declines and names containing '?', and it
 * creates each parent directory once. Failures go to ErrorReported and are then ignored, turned
 * into a long-path event, or rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class ExtractionWriter : IFileStore
{
    public delegate void SkipFileHandler(string path, ref bool skip);
    protected readonly string BasePath;
    public event SkipFileHandler SkipRequested;
    public event Action<string> ErrorReported;
    /// <summary>
    /// When set, CreateFile reports any failure and returns null instead of throwing.
    /// </summary>
    public bool IgnoreErrors { get; set; }

    private Dictionary<string, bool> _dirCreated = new Dictionary<string, bool>((IEqualityComparer<string>)Comparers.NameComparer);
    private HashSet<string> _visitCached = new HashSet<string>();
    /// <summary>
    /// _visited ignores case and _visitCached uses exact equality; DoubleVisit uses the pair to
    /// detect paths that differ only in case.
    /// </summary>
    private HashSet<string> _visited = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
    public delegate void PathRewriteHandler(string dir, ref string relPath);

    private PathRewriteHandler _normalizer;
    private EventHandler<PathTooLongEventArgs> _exceptionMessageReceived;
    private IProgressSink _progressInfo;

    public ExtractionWriter(string dir, PathRewriteHandler normalizer = null, EventHandler<PathTooLongEventArgs> exceptionMessageReceived = null, IProgressSink progressInfo = null)
    {
        BasePath = dir;
        this._normalizer = normalizer;
        this._exceptionMessageReceived = exceptionMessageReceived;
        this._progressInfo = progressInfo;
    }

    /// <summary>
    /// The rewrite handler runs after '/' has been converted, so it sees platform separators.
    /// </summary>
    protected string ResolvePath(string path)
    {
        path = path.Replace('/', Path.DirectorySeparatorChar);
        if (_normalizer != null)
            _normalizer(BasePath, ref path);

        if (path != null && !StaysBelowBase(path))
            return null;

        return Path.Combine(BasePath, path);
    }

    /// <summary>
    /// Tracks depth through the segments, ignoring empty and "." segments and trimming trailing
    /// spaces so that ".. " counts as "..". Example: "a/../b" never goes below 0 and passes;
    /// "a/../../x" drops to -1 and fails.
    /// </summary>
    private static bool StaysBelowBase(string relPath)
    {
        if (Path.IsPathRooted(relPath))
            return false;
        int depth = 0;
        foreach (var part in relPath.Split('\\', '/'))
        {
            var name = part.TrimEnd(' ');
            if (name.Length == 0 || name == ".")
                continue;
            if (name == "..")
            {
                if (--depth < 0)
                    return false;
            }
            else
                depth++;
        }
        return true;
    }

    public void CreateDirectory(string relpath, DateTime ltu)
    {
        var realpath = ResolvePath(relpath);
        if (realpath == null)
            return;
        try
        {
            Directory.CreateDirectory(realpath);
            // A default DateTime means no timestamp; failing to set the time does not fail the
            // directory.
            if (ltu != default(DateTime))
            {
                try
                {
                    Directory.SetLastWriteTimeUtc(realpath, ltu);
                }
                catch
                {
                }
            }
        }
        catch (Exception e)
        {
            var err = ErrorReported;
            err?.Invoke(realpath + ": " + e.Message);

            if (CheckPathTooLongException(e, realpath, false))
                return;

            throw;
        }
    }

    public Stream CreateFile(string relpath)
    {
        var realpath = ResolvePath(relpath);
        if (realpath == null)
            return null;
        
        if (DoubleVisit(realpath))
            return null;

        try
        {
            if (realpath != null && SkipRequested != null && File.Exists(realpath))
            {
                bool skip = false;
                SkipRequested(realpath, ref skip);
                if (skip)
                    return null;
            }
            
            if (realpath?.Contains("?") == true)
                return null;

            var dir = Path.GetDirectoryName(realpath);
            // Remembers directories already created in this run, so each one is created only once.
            if (!_dirCreated.ContainsKey(dir))
            {
                Directory.CreateDirectory(dir);
                _dirCreated[dir] = true;
            }
            return new FileStream(realpath, FileMode.Create);
        }
        catch (Exception e)
        {
            ErrorReported?.Invoke(realpath + ": " + e.Message);

            if (IgnoreErrors)
                return null;

            if (CheckPathTooLongException(e, realpath, false))
                return null;

            throw;
        }
    }

    /// <summary>
    /// Acts only when Comparers.ActiveMode is 0 and the path is at least 260 characters long. The
    /// handler may set AbortRequested to skip the item, which returns true; otherwise a
    /// PathTooLongException wrapping the original is thrown. In all other cases it returns false
    /// and the caller rethrows.
    /// </summary>
    private bool CheckPathTooLongException(Exception e, string path, bool failedOnDir)
    {
        if ((int)Comparers.ActiveMode == 0 && path.Length >= 260)
        {
            var handler = this._exceptionMessageReceived;
            if (handler != null)
            {
                var ea = new PathTooLongEventArgs()
                {
                    Path = path,
                    Directory = failedOnDir
                };
                handler(this, ea);
                if (ea.AbortRequested)
                    return true;    //Skip this file or directory
            }
            throw new PathTooLongException("Path too long: " + path, e);
        }
        return false;
    }

    public void ReportProgress(string path, long valueOfProcessedData, long total)
    {
        var progress = this._progressInfo;
        if (progress == null)
            return;
        ProgressExtensions.ReportFraction(progress, null, valueOfProcessedData, total);
    }

    public void SetFileWriteTime(string path, DateTime utc)
    {
        var realpath = ResolvePath(path);
        if (realpath == null)
            return;
        File.SetLastWriteTimeUtc(realpath, utc);
    }

    /// <summary>
    /// True only when the same path was seen before in a different letter case. Example: "A.txt"
    /// then "a.txt" give false then true, so the second is skipped. The exact same path twice gives
    /// false both times, and the file is overwritten.
    /// </summary>
    private bool DoubleVisit(string path)
    {
        bool result = _visited.Contains(path) && !_visitCached.Contains(path);
        _visitCached.Add(path);
        _visited.Add(path);
        return result;
    }
}
