/*
 * Event arguments with a settable Cancel flag that handlers can set to request cancellation.
 */
using System;

public class CancelRequestEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}
