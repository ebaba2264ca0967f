/*
 * Border subclass with no added members; it behaves exactly like Border.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class FocusTrackingBorder : Border
    {
    }
}
