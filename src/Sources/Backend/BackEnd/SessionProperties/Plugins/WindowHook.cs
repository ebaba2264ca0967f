/*
 * Event arguments with a Handled flag a handler can set.
 */
using System;

public class FlagEventArgs : EventArgs
{
	public bool Handled { get; set; }
}
