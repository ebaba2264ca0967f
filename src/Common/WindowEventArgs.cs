/*
 * Carries a window, possibly null, and the Scope2 value that AppHost passes: Local when a session
 * is activated, Global when one is removed.
 */
using System;
using System.Windows;

public class WindowEventArgs : EventArgs
{
    public Window Window;
    public readonly Scope2 Kind;
    public WindowEventArgs(Window window, Scope2 state)
    {
        Window = window;
        Kind = state;
    }
}
