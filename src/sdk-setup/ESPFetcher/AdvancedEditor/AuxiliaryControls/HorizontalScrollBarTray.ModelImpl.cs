/*
 * Supplies a bottom-docked tray (order 0) that holds a newly created AdvancedScrollBar and shows
 * or hides it through ShouldShow.
 */
using Dravidor.GUI.Portable.AdvancedEditor;
using System.Windows;

public class ScrollBarTray : IScrollBarTray, IDockPanel
{
    public ScrollBarTray()
    {
        ScrollBar = new AdvancedScrollBar();
    }

    public FrameworkElement Control => ScrollBar;

    public PortableDirection Edge => PortableDirection.Bottom;

    public int Order => 0;

    public bool ShouldShow { set => ElementHelper.SetVisibility(ScrollBar, value); }

    public AdvancedScrollBar ScrollBar { get; }
}
