/*
 * Event data carrying a status message and whether it reports an error.
 */
using System;

public class StatusEventArgs : EventArgs
{
    public string Message = null;
    public bool IsError = false;
}
