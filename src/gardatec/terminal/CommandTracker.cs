using System;

/// <summary>
/// Identifies a started command: the receiver of CommandEvent.StartedEvent sets it and gets it back in the CompletedEvent.
/// </summary>
public class CommandTracker
{
}

/// <summary>
/// The back end a terminal view talks to (CommandHost): input bytes, terminal size, events, search text.
/// </summary>
public interface IInputSink
{
	void Write(byte[] line, Grade grade);
	ViewSize TerminalSize { get; set; }
	string SearchString { get; set; }
	event EventHandler<CommandEvent> Received;
}
