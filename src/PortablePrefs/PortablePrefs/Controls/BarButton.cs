/*
 * Enums for list orientation, border roles, common bar buttons and split button actions.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
    public enum AdvancedListBoxOrientation
    { 
        Vertical,
        Horizontal,
        Tabular
    }
    public enum BorderRole
    { 
        None,
        BottomBar,
        HighlightableElement,
        IndentedContents,
        SideBar,
    }

    public enum CommonBarButton
    { 
        None = 0,
        OK = 1,
        Cancel = 2,
        Apply = 4,
        /// <summary>
        /// The button values are single bits, so OKCancel is 1 | 2 = 3 and OKCancelApply is 1 | 2 |
        /// 4 = 7, which keeps bitwise tests working.
        /// </summary>
        OKCancel = OK | Cancel,
        OKCancelApply = OK | Cancel | Apply,
    }
    public enum SplitButtonAction
    { 
        None,
        ShowPopup,
        ToggleChecked
    }
}
