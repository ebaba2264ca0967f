/*
 * Offers candidate window handles to handlers, which may replace Handle; it starts as the default
 * handle.
 */
using System;

public class HandlesEventArgs : EventArgs
{
    public readonly IntPtr[] Handles;
    public IntPtr Handle;
    public HandlesEventArgs(IntPtr[] candidates, IntPtr defaultWindow)
    {
        Handles = candidates;
        Handle = defaultWindow;
    }
}
