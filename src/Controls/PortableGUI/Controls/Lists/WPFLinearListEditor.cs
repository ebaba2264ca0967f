/*
 * Declares bit flags choosing which automatic substitutions a path undergoes. Values combine with
 * bitwise OR and are tested with bitwise AND.
 */
using System;
using Dravidor.GUI.WPF;
using MeldeTia.ComponentModel;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using JetBrains.Annotations;
using MeldeTia;
using MeldeTia.Collections;
using System.Windows;
using Dravidor.GUI.WPF.Converters;
using System.Windows.Media.Animation;
using Dravidor.GUI.WPF.Rendering;
using Dravidor.GUI.Portable.Rendering;
using MeldeTia.Diagnostics;
using Dravidor.GUI.WPF.AttachedProperties;
using Dravidor.GUI.WPF.Commands;
using Dravidor.GUI.WPF.Dialogs;
using Dravidor.GUI.Portable.Converters;
using Dravidor.GUI.Portable.Controls.Basic;
using MeldeTia.Win32;
using Dravidor.GUI.WPF.Controls.Specialized;
using Dravidor.GUI.WPF.SmartTextEditors;
using MeldeTia.Strings;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Rendering.Helpers;
using Dravidor.GUI.WPF.Markup;
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.GUI.WPF.AdvancedEditor.Native;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    [Flags]
    public enum AutoPathTransformationTypes
    {
        /// <summary>
        /// Zero sets no bit, so HasFlag(None) returns true for every value.
        /// </summary>
        None = 0,
        SubstituteVariables = 1,
        SubstituteSysroot = 2,
        /// <summary>
        /// Equals SubstituteVariables | SubstituteSysroot (1 | 2 = 3), so a test for either single
        /// bit succeeds on it.
        /// </summary>
        SubstituteSysrootAndVariables = 3,
        /// <summary>
        /// Shares the value 1 with SubstituteVariables, so the two compare equal and code cannot
        /// tell them apart.
        /// </summary>
        Default = SubstituteVariables,
    }
}
