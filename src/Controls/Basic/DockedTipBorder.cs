/*
 * Makes Foreground non-inheriting for this control type, so it does not pick up an ancestor's
 * Foreground.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class DockedTipBorder : UserControl
    {
        static DockedTipBorder()
        {
            ForegroundProperty.OverrideMetadata(typeof(DockedTipBorder), new FrameworkPropertyMetadata { Inherits = false });
        }
    }
}
