using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The view a <see cref="TerminalScreen"/> draws on (TerminalPresenter.PresenterAdapter implements it).
/// </summary>
public interface IEditorSurface
{
	int VisibleLines { get; }
	int VisibleColumns { get; }
	int LineOffset { get; set; }
	bool HScrollVisible { set; }
	bool NeedsLineAttributes { get; }
	bool HideCursor { get; set; }

	ITextBuffer CreateEmptyDocument(IRenderer tracker);
	void MoveCaret(SourceCoordinates coord);
	void ClearSelection(bool acrossLines);
	void Update(Anchor anchor);
	void OnLineLengthIncreased(int line);
	void RequestForcibleCursorUpdating();
	void Beep();
	IDisposable BeginTrackingMouse();
}

/// <summary>
/// Which part of the view stays in place when the terminal screen asks it to redraw.
/// </summary>
public enum Anchor
{
	Top,
	Bottom,
	Middle,
	PartialLines,
}

/// <summary>
/// A tag attached to a terminal line (e.g. TerminalLine, the "Command exited ..." line).
/// </summary>
public interface ILineTag
{
}

/// <summary>
/// Receives the bytes the terminal sends to the remote side (keys, mouse reports).
/// </summary>
public interface ITerminalSink
{
	void SendTerminalInput(byte[] data, Grade inputSource);
}

[AttributeUsage(AttributeTargets.All)]
public class ReservedMarkerAttribute : Attribute
{
}
