/*
 * Image choices for a common message box; None is zero and the default.
 */
namespace Dravidor.GUI.Portable.Dialogs
{
    public enum CommonMessageBoxImageType
    {
        None,
        Info,
        Question,
        Warning,
        Error,
        Hint
    }
}
