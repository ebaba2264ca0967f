/*
 * Declares a generic event handler delegate whose sender is typed T1.
 */
using System;
using MeldeTia.Tools;

public delegate void TypedEventHandler<T1>(T1 sender, EventArgs e);
