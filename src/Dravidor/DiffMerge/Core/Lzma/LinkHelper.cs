/*
 * Turns archive entries that carry a link target into links on disk, using ExtractionWriter's path
 * resolution. CreateLinks first rewrites each target as a path relative to the link, and rejects
 * any target that would leave the extracted tree. It then tries to create the pending links in
 * repeated passes: directories become junctions and files become hard links, with a copy as the
 * fallback when linking fails. Passes repeat while any link is newly created, because a target may
 * itself be a link made in the same run. Entries that cannot be mapped or created are returned in
 * the failed list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

public class LinkingExtractionWriter : ExtractionWriter
{
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int GetFileAttributes(string fileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

    private const int InvalidFileAttributes = -1;

    /// <summary>
    /// One link waiting to be created; Created flips once CopyLink succeeds, so later passes skip
    /// it.
    /// </summary>
    class PendingLink
    {
        public readonly string LinkPath;
        public readonly string RelativeTarget;
        public readonly string ResolvedTarget;
        public readonly string EntryPath;
        public bool Created;

        public PendingLink(string linkPath, string relativeTarget, string entryPath, string baseDir)
        {
            LinkPath = linkPath;
            RelativeTarget = relativeTarget;
            // The target is resolved against baseDir when one is given, otherwise against the
            // link's own directory.
            ResolvedTarget = Path.Combine(baseDir ?? Path.GetDirectoryName(linkPath), relativeTarget);
            EntryPath = entryPath;
        }
    }

    public LinkingExtractionWriter(string dir, PathRewriteHandler normalizer = null, EventHandler<PathTooLongEventArgs> exceptionMessageReceived = null, IProgressSink progressInfo = null)
        : base(dir, normalizer, exceptionMessageReceived, progressInfo)
    {
    }

    #region Helpers

    /// <summary>
    /// Walks the '/'-separated segments, skipping empty ones, and counts ".." as one level up and
    /// any other segment as one level down. With up set it returns the highest point above the
    /// start ever reached, otherwise the deepest point below it; both are at least 0. Example:
    /// "../x" gives 1 going up, and "a/b/c" gives 3 going down, so an entry's directory depth is
    /// that value minus 1.
    /// </summary>
    private int CalcAbsLevel(string asset, bool up)
    {
        int maxlevel = 0;
        int level = 0;
        foreach (var part in asset.Split('/'))
        {
            if (string.IsNullOrEmpty(part))
                continue;
            if (part == "..")
                ++level;
            else
                --level;
            if (up)
                maxlevel = Math.Max(maxlevel, level);
            else
                maxlevel = Math.Max(maxlevel, -level);
        }
        return maxlevel;
    }

    #endregion

    /// <summary>
    /// Copies the contents of one directory to another optionally including subdirectories.
    /// </summary>
    private static void CopyDirectory(string sourcePath, string destinationPath, bool copySubDirs)
    {
        DirectoryInfo info = new DirectoryInfo(sourcePath);
        DirectoryInfo[] dirs = info.GetDirectories();
        if (!info.Exists)
        {
            throw new DirectoryNotFoundException(
                "Source directory does not exist or could not be found: " + sourcePath);
        }
        if (!Directory.Exists(destinationPath))
        {
            Directory.CreateDirectory(destinationPath);
        }
        FileInfo[] files = info.GetFiles();
        foreach (FileInfo file in files)
        {
            string temppath = Path.Combine(destinationPath, file.Name);
            file.CopyTo(temppath, true);
        }

        if (copySubDirs)
        {
            foreach (DirectoryInfo subdir in dirs)
            {
                string temppath = Path.Combine(destinationPath, subdir.Name);

                CopyDirectory(subdir.FullName, temppath, copySubDirs);
            }
        }
    }

    /// <summary>
    /// Creates the link at path link pointing to resolvedTarget. A file already at the link path is
    /// deleted first, with errors ignored, since hard-link creation and File.Copy without overwrite
    /// fail on an existing destination. Returns false only when the fallback copy fails; a failed
    /// junction falls back to copying the whole tree.
    /// </summary>
    private bool CopyLink(string link, string target, string resolvedTarget, bool isDirectory)
    {
        if (GetFileAttributes(link) != InvalidFileAttributes && !isDirectory)
        {
            try
            {
                System.IO.File.Delete(link);
            }
            catch
            {
            }
        }

        if (isDirectory)
        {
            try
            {
                ReparsePoints.CreateJunction(link, resolvedTarget);
            }
            catch
            {
                try
                {
                    CopyDirectory(resolvedTarget, link, true);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
        else
        {
            if (!CreateHardLink(link, resolvedTarget, IntPtr.Zero))
            {
                try
                {
                    System.IO.File.Copy(resolvedTarget, link);
                }
                catch
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Runs after extraction, so targets exist on disk. SetWriteTime receives the link path before
    /// each creation attempt, so it can run more than once for a link that fails in one pass and is
    /// retried in a later one.
    /// </summary>
    public void CreateLinks(List<ArchiveEntry> entries, out List<string> failed, string packageRoot, Action<string> SetWriteTime)
    {
        failed = new List<string>();

        List<PendingLink> toCopy = new List<PendingLink>();

        foreach (var s in entries)
        {
            if (string.IsNullOrEmpty(s.LinkTarget))
                continue;

            string relTarget = null;
            // An absolute target is accepted only if it starts with packageRoot and the part below
            // the root never climbs above it. It is rewritten as "../" once per directory level of
            // the entry, then that remainder. Example: root "/pkg", entry "a/b/l" and target
            // "/pkg/x/y" give "..\..\x\y".
            if (s.LinkTarget[0] == '/')
            {
                //Limit absolute links to the downloaded package for now                    
                var abs = s.LinkTarget;
                if (packageRoot != null && abs.StartsWith(packageRoot) && CalcAbsLevel(abs.Substring(packageRoot.TrimEnd('/').Length + 1), true) <= 0)
                {
                    // i starts at the entry's directory depth, and the post-decrement test runs
                    // the body exactly that many times. At depth 0 relTarget stays null, and
                    // appending to null yields just the suffix.
                    for (int i = CalcAbsLevel(s.EntryName, false) - 1; i-- > 0;)
                        relTarget += "../";
                    relTarget += abs.Substring(packageRoot.TrimEnd('/').Length + 1);
                    relTarget = relTarget.Replace('/', '\\');
                }
            }
            else
            {
                // A relative target passes only if its highest climb does not exceed the entry's
                // directory depth. Example: entry "a/b/l" has depth 2, so "../../x" passes and
                // "../../../x" goes to failed.
                int targetLevelsUp = CalcAbsLevel(s.LinkTarget, true);
                int entryDepth = CalcAbsLevel(s.EntryName, false) - 1;
                if (targetLevelsUp <= entryDepth)
                    relTarget = s.LinkTarget.Replace('/', '\\');
            }


            if (relTarget != null)
            {
                string dir = null;
                if (s.UsesBasePath)
                    dir = this.BasePath;

                // ResolvePath gives null for entry paths that leave the base directory, so those
                // entries are reported as failed instead of queued.
                string loc = ResolvePath(s.EntryName);
                if (loc != null)
                    toCopy.Add(new PendingLink(loc, relTarget, s.EntryName, dir));
                else
                    failed.Add(s.EntryName);
            }
            else
                failed.Add(s.EntryName);
        }

        // Every pass that sets moreLinks marks at least one more link Created, so the loop ends
        // after at most one pass per pending link, plus one final pass.
        bool moreLinks;
        do
        {
            moreLinks = false;
            foreach (var op in toCopy)
            {
                if (!op.Created)
                {
                    //File does not exist if underlying file was not extracted or has not been extracted before the link
                    int attributes = GetFileAttributes(op.ResolvedTarget);
                    if (attributes != InvalidFileAttributes)
                    {
                        if (SetWriteTime != null)
                            SetWriteTime(op.LinkPath);

                        if (CopyLink(op.LinkPath, op.RelativeTarget, op.ResolvedTarget, (attributes & (int)FileAttributes.Directory) != 0))
                        {
                            //Repeat the whole loop if at least one new successful file has been found,
                            //Since it may be target of another
                            moreLinks = true;
                            op.Created = true; //Stop trying
                        }
                    }
                }
            }
        }
        while (moreLinks);

        // Anything still not created had a target that never appeared, or one that could be
        // neither linked nor copied.
        foreach (var op in toCopy)
        {
            if (!op.Created)
                failed.Add(op.EntryPath);
        }
    }
}
