/*
 * Tells open dialogs from save dialogs; Open is the default.
 */
using MeldeTia.Strings;

namespace Dravidor.GUI.Portable.Services
{
    public enum FileDialogType
    {
        Open,
        Save
    }

}
