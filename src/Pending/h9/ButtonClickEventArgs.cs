// Pending (H9): minimal version of H1's ButtonClickEventArgs: the button of a dialog's bar that was clicked; the lead merges it.
using System;
using Dravidor.GUI.Portable.Controls.Basic;

public class ButtonClickEventArgs : EventArgs
{
    public readonly CommonBarButton ClickedButton;

    public ButtonClickEventArgs(CommonBarButton button)
    {
        ClickedButton = button;
    }
}
