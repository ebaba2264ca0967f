/*
 * Event arguments that carry the BuildKind mode the event reports.
 */
using System;

public class ModeEventArgs : EventArgs
{
    public BuildKind Mode;

	public ModeEventArgs(BuildKind mode)
	{
		Mode = mode;
	}
}
