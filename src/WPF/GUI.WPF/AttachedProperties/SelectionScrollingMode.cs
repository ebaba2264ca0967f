/*
 * Selection scrolling modes; None is zero and the default.
 */
namespace Dravidor.GUI.WPF.AttachedProperties
{
    public enum SelectionScrollingMode
    { 
        None,
        Simple,
        CenterView
    }
}
