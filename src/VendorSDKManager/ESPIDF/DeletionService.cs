using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.GUI.Portable.Dialogs;

// Deletes SDK checkouts, tool versions and example copies (directories or files), one stage per path, in the
// host's progress window. Delete asks first; TryDelete is for callers that have asked already.
public static class DeletionService
{
    public static void Delete(AppHost host, string title, string[] paths)
    {
        // Paths already gone are dropped, so the prompt lists only what exists. If none remain,
        // nothing is asked.
        paths = paths.Where(p => Directory.Exists(p) || File.Exists(p)).ToArray();
        if (paths.Length == 0)
            return;
        if (!host.Messages.Ask("The following will be PERMANENTLY DELETED:\n\n" + string.Join("\n", paths.Select(p => " * " + p)) + "\n\nDo you want to proceed?", CommonMessageBoxImageType.Warning))
            return;
        TryDelete(host, title, paths).ThrowIfFailed();
    }

    // The number of paths deleted, or the first error.
    public static Outcome<int> TryDelete(AppHost host, string title, string[] paths)
    {
        var stages = paths.Select(p => new Stage3("Deleting " + p + "...")).ToArray();
        return host.Windows.RunWithProgress(StagedTask.Create(title, stages), record =>
        {
            int deleted = 0;
            for (int i = 0; i < paths.Length; i++)
                using (stages[i].BeginScope())
                {
                    if (Directory.Exists(paths[i]))
                        DeleteDirectory(new DirectoryInfo(paths[i]), record);
                    else if (File.Exists(paths[i]))
                        DeleteFile(new FileInfo(paths[i]));
                    else
                        continue;
                    // A path that vanished after the prompt is skipped and not counted, so the
                    // result can be below paths.Length.
                    deleted++;
                }
            return deleted;
        }, 100);
    }

    // Git marks its objects read-only, which Directory.Delete refuses on Windows; links are removed, not followed.
    static void DeleteDirectory(DirectoryInfo dir, IRecord record)
    {
        // Cancellation is checked once per directory, so a cancelled deletion leaves the tree
        // partly removed.
        if (record?.IsCancellationRequested == true)
            throw new OperationCanceledException();
        // A junction or symbolic link is removed itself without descending into it, so the
        // contents of its target survive.
        if ((dir.Attributes & FileAttributes.ReparsePoint) == 0)
        {
            foreach (var sub in dir.GetDirectories())
                DeleteDirectory(sub, record);
            foreach (var file in dir.GetFiles())
                DeleteFile(file);
        }
        if ((dir.Attributes & FileAttributes.ReadOnly) != 0)
            dir.Attributes &= ~FileAttributes.ReadOnly;
        // The non-recursive delete works because the contents are already gone; it throws if
        // something new appeared meanwhile.
        dir.Delete(false);
    }

    static void DeleteFile(FileInfo file)
    {
        if ((file.Attributes & FileAttributes.ReadOnly) != 0)
            file.Attributes &= ~FileAttributes.ReadOnly;
        file.Delete();
    }
}
