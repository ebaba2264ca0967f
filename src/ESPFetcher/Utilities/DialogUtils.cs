using System;
using System.Windows;
using System.Windows.Interop;

/// <summary>
/// Wraps the information needed to show a dialog owned by a window.
/// </summary>
public struct DialogOwner
{
    /// <summary>
    /// Path.
    /// </summary>
    public string FullPath;
    /// <summary>
    /// Title.
    /// </summary>
    public readonly string Title;
    /// <summary>
    /// Raw HWND of the owner window.
    /// </summary>
    public IntPtr OwnerHandle;
    /// <summary>
    /// Whether the dialog is in save mode.
    /// </summary>
    public bool IsSaveMode;

    /// <summary>
    /// Creates a DialogOwner instance from a dependency object and a title.
    /// </summary>
    public DialogOwner(DependencyObject source, string title)
    {

        // A struct constructor must assign every field before it returns.
        FullPath = null;
        Title = title;
        OwnerHandle = IntPtr.Zero;
        IsSaveMode = false;
        // A Window uses its own handle, and other elements use their hosting window. The handle
        // stays zero for a null source, a source without a window, or a window not yet created.
        if (source is Window)
            OwnerHandle = new WindowInteropHelper(source as Window).Handle;
        else if (source != null)
        {
            var win = Window.GetWindow(source);
            if (win != null)
                OwnerHandle = new WindowInteropHelper(win).Handle;
        }
    }
}
