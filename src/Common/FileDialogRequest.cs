/*
 * Carries the settings for one file dialog by value; the constructor fills type, title and filter
 * and leaves file name, extension and directory null for the caller to set.
 */
using Dravidor.GUI.Portable.Services;

public struct FileDialogRequest
{
    public FileDialogType DialogType;
    public string Title;
    public string FileName;
    public string Filter;
    public string DefaultExtension;
    public string InitialDirectory;

    public FileDialogRequest(FileDialogType dialogType, string title, string filter)
    {
        DialogType = dialogType;
        Title = title;
        FileName = null;
        Filter = filter;
        DefaultExtension = null;
        InitialDirectory = null;
    }
}
