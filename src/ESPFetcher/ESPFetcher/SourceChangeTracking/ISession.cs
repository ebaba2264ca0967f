using System;
using ZalmeZa.Editor.Coordinates;

// A handle on a change tracker (EditBroadcaster.CreateTracker): maps positions of the text as it was when the
// tracker was made to the text as it is now. Fork gives another handle on the same tracker; the tracker
// goes away when its last handle is disposed.
public interface ISession : ISelectionHandler, IDisposable
{
	TextRange2 MapRange(TextRange2 input);
	void RecordEdit(SourceCoordinates spanStart, SourceCoordinates spanEnd, SourceCoordinates newEnd);
	ISession Fork();
}
