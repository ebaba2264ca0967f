using System;

public class HandlesEventArgs : EventArgs
{
    public readonly IntPtr[] Handles;
    public IntPtr Handle;
    public HandlesEventArgs(IntPtr[] des, IntPtr newAsc)
    {
        Handles = des;
        Handle = newAsc;
    }
}
