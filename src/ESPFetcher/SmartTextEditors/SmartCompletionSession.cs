/*
 * Event data carrying the OpenState selection a session reports.
 */
using System;

public class SelectionUpdatedEventArgs : EventArgs
{
	public OpenState Selection;
}
