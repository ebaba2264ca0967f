using Dravidor.GUI.Portable.Services;

public struct FileDialogRequest
{
    public FileDialogType DialogType;
    public string Title;
    public string FileName;
    public string Filter;
    public string DefaultExtension;
    public string InitialDirectory;

    public FileDialogRequest(FileDialogType dialogType, string title, string fileName)
    {
        DialogType = dialogType;
        Title = title;
        FileName = fileName;
        Filter = null;
        DefaultExtension = null;
        InitialDirectory = null;
    }
}
