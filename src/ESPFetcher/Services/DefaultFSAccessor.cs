using Microsoft.Win32;
using Dravidor.GUI.Portable.Services;
using System.IO;

/// <summary>
/// Shows the standard file and folder dialogs.
/// </summary>
public class DefaultFSAccessor : IFormatter
{
    /// <summary>
    /// The shared default instance.
    /// </summary>
    public static DefaultFSAccessor Default = new DefaultFSAccessor();

    /// <summary>
    /// Shows an open or save file dialog and returns the selected file or null if cancelled.
    /// </summary>
    public string Format(FileDialogRequest request)
    {
        // The zero value of FileDialogType selects the open dialog; every other value shows a save
        // dialog.
        if (request.DialogType == default(FileDialogType))
        {
            OpenFileDialog dlg = new OpenFileDialog { Title = request.Title, Filter = request.Filter, InitialDirectory = request.InitialDirectory, FileName = request.FileName, DefaultExt = request.DefaultExtension };
            // A full path is split so the dialog starts in its folder with only the name
            // preselected. An invalid path keeps the values set above.
            if (!string.IsNullOrEmpty(request.FileName))
            {
                try
                {
                    dlg.InitialDirectory = Path.GetDirectoryName(request.FileName);
                    dlg.FileName = Path.GetFileName(request.FileName);
                }
                catch
                {
                }
            }
            // Cancel or close returns null, which callers treat as no selection.
            if (dlg.ShowDialog() != true)
                return null;
            return dlg.FileName;
        }

        SaveFileDialog saveDlg = new SaveFileDialog { Title = request.Title, Filter = request.Filter, InitialDirectory = request.InitialDirectory, FileName = request.FileName, DefaultExt = request.DefaultExtension };
        if (saveDlg.ShowDialog() != true)
            return null;
        return saveDlg.FileName;
    }

    /// <summary>
    /// Shows a folder picker and returns the selected folder.
    /// </summary>
    public string Render(DialogOwner owner)
    {
        string fullPath = null;
        try
        {
            // A relative path is resolved against the current directory. An invalid path falls
            // back to null.
            if (owner.FullPath != null)
                fullPath = Path.GetFullPath(owner.FullPath);
        }
        catch
        {
        }
        return FolderPicker.ShowFolderPicker(owner.OwnerHandle, owner.Title, fullPath);
    }
}
