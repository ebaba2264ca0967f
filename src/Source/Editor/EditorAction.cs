/*
 * Abstract base for editor actions that holds a document, fixed coordinates and a completion
 * engine, and leaves character handling and range processing to subclasses. Index selects an entry
 * from the engine's Entries list, and CurrentItem fetches it through DataExtensions.TryGet.
 * ActiveItem makes the same lookup only while IsActive is true and returns null otherwise.
 */
using System;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

public abstract class EditorAction
{
    private readonly SourceCoordinates _coordinates;
    private readonly CompletionEngine _engine;
    public readonly IAnchoredDocument Document;
    public readonly string Name;
    /// <summary>
    /// Index and IsActive are public mutable fields, so CurrentItem and ActiveItem reflect their
    /// values at the moment they are read.
    /// </summary>
    public int Index;
    public bool IsActive;
    public readonly char Delimiter;
    public string Label;

    public abstract void HandleChar(char ch);
    public abstract void Process(object sender, TextRange2 range, bool flag);

    public EditorAction(CompletionEngine engine, IAnchoredDocument document, SourceCoordinates coordinates, string name, int index, bool isActive, char delimiter)
    {
        _engine = engine;
        Document = document;
        _coordinates = coordinates;
        Name = name;
        Index = index;
        IsActive = isActive;
        Delimiter = delimiter;
    }

    public SourceCoordinates Coordinates
    {
        get { return _coordinates; }
    }

    public IDescriptor CurrentItem
    {
        get { return DataExtensions.TryGet<IDescriptor>(_engine.Entries, Index); }
    }

    public IDescriptor ActiveItem
    {
        get
        {
            if (!IsActive)
                return null;
            return CurrentItem;
        }
    }
}
