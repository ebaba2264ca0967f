/*
 * Declares an empty base class for terminal event arguments, with a nested session subtype that
 * adds no data.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using SharpGit;
using GardaTec.Terminal;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.Tools;

public class TerminalEventArgs : EventArgs
{
    public class SessionEventArgs : TerminalEventArgs
    {
    }
}
