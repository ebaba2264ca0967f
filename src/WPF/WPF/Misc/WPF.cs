/*
 * Declares a mode enum for a window-order workaround. None is zero and so the default. Win32 is
 * the only other choice.
 */
using System.Windows;
using MeldeTia.Diagnostics;
using MeldeTia.ComponentModel;
using MeldeTia.Collections;
using System.Windows.Controls;
using Dravidor.GUI.WPF.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation.Provider;
using System.Windows.Automation;
using System.Windows.Interop;
using MeldeTia.Strings;
using System.Windows.Markup;

namespace Dravidor.GUI.WPF.AttachedProperties.Internal
{
    public enum WindowOrderWorkaroundMode
    { 
        None,
        Win32
    }
}
