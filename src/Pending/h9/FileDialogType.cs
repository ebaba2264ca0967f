// Pending (H9): copy of FileDialogType (Services/Services/PortableFileDialogs.cs, out of the build), for
// FileDialogRequest; the lead merges it.
namespace Dravidor.GUI.Portable.Services
{
    public enum FileDialogType
    {
        Open,
        Save
    }
}
