using System;
using System.IO;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The editor surface an IDE would hand the code outline (CaretOutlineController): the program's own, over an
/// <see cref="EditorDocument"/> shown in its editor control. It reports caret moves, moves the caret, edits and
/// reads the lines of the document.
/// </summary>
public class EditorSurface : IEditorSurface2, IEditorDocument
{
	readonly EditorDocument _Document;

	public EditorSurface(EditorDocument document, DocumentPath path)
	{
		_Document = document;
		Path = path;
		((ICaretTracker)document).SelectionChanged += (s, e) => CaretMoved?.Invoke(document.CaretCoordinates);
	}

	public DocumentPath Path { get; }

	public event Action<SourceCoordinates> CaretMoved;
	// The program's editor reports neither to the outline.
	public event EventHandler<ModeEventArgs> Scrolled { add { } remove { } }
	public event EventHandler<FlagEventArgs> Hovered { add { } remove { } }
	public PriorityLevel Document => default(PriorityLevel);

	public SourceCoordinates Anchor
	{
		get => _Document.CaretCoordinates;
		set => _Document.MoveCaret(value, SyncFlags.Append);
	}

	public TextRange2 Caret
	{
		get => _Document.Selection;
		set => _Document.Selection = value;
	}

	public void Execute(TextRange2 range, string text) => _Document.TextSource.ResolveCoordinates(null, new TextEdit2(range, text));

	public string GetLine(int line) => _Document.TextSource.GetEntry(line).Text ?? "";
	public int LineCount => _Document.LineCount;
	public int GetLineLength(int line) => GetLine(line).Length;
	public LineRange2 GetTokenAt(SourceCoordinates position) => new LineRange2(position.Line, position.Line, 0);
	public int GetLineNumber(SourceCoordinates position) => position.Line;
	public SourceCoordinates GetPosition() => _Document.CaretCoordinates;
	public string GetDisplayName(TextRange2 range, bool extended = true) => System.IO.Path.GetFileName(Path.FullPath) + (extended ? ":" + (range.Start.Line + 1) : "");
}
