/*
 * Expander subclass with no added members; it behaves exactly like Expander.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class SimpleExpander : Expander
    {
    }
}
