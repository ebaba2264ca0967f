/*
 * Modifier keys as single-bit flags; for example Control | Shift gives 2 | 4 = 6, and None means
 * no modifier.
 */
using System;
using MeldeTia.Diagnostics;
using MeldeTia.ComponentModel;
using MeldeTia.Win32;

namespace Dravidor.ObjectSystem.Keyboard
{
    [Flags]
    public enum PortableKeyModifiers
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Meta = 8
    }
}
