using System;
using System.Windows.Forms;

/// <summary>
/// Shows the standard folder picker owned by a native window (used by <see cref="DefaultFSAccessor.Render"/>).
/// </summary>
public static class FolderPicker
{
    /// <summary>
    /// Shows the folder picker and returns the selected folder or null if cancelled.
    /// </summary>
    public static string ShowFolderPicker(IntPtr hwnd, string title, string initialPath)
    {
        using (var dlg = new FolderBrowserDialog { Description = title, UseDescriptionForTitle = true, InitialDirectory = initialPath ?? "" })
        {
            var result = hwnd == IntPtr.Zero ? dlg.ShowDialog() : dlg.ShowDialog(new OwnerWindow(hwnd));
            if (result != DialogResult.OK)
                return null;
            return dlg.SelectedPath;
        }
    }

    class OwnerWindow : IWin32Window
    {
        public OwnerWindow(IntPtr handle) => Handle = handle;
        public IntPtr Handle { get; }
    }
}
