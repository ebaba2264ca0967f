using System;

/// <summary>
/// Identifies a started command: the receiver of CommandEvent.StartedEvent sets it and gets it back in the CompletedEvent.
/// </summary>
public class CommandTracker
{
}
