/*
 * One archive entry; LinkTarget is set for link entries, and NormalizedTarget strips its leading
 * slashes and uses backslashes.
 */
using System;

public class ArchiveEntry
{
    public string LinkTarget;  //Target of symbolic link
    public string EntryName;
    public bool UsesBasePath;
    public DateTime LastWriteTime;

    public string NormalizedTarget => this.LinkTarget.TrimStart(new[] { '/', '\\' }).Replace('/', '\\');

    public override string ToString()
    {
        return string.Format("{0} => {1}", this.EntryName, this.LinkTarget);
    }
}
