using ZalmeZa.Editor.Coordinates;

// Copy from Interop.cs (out of the build until H3 brings it in).
public interface ISelectionHandler
{
    SpanMapping[] Ranges { get; }
    bool Contains(TextRange2 range);
    bool TryMove(ref SourceCoordinates position, bool forward = true, ChangeTracker.MappingMode mode = ChangeTracker.MappingMode.Default);
    SourceCoordinates Move(SourceCoordinates position, ChangeTracker.MappingMode mode, bool forward = true, bool strict = false);
    bool Check(TextRange2 range);
}

public interface ISelectionExtender : ISelectionHandler
{
    void Extend(SourceCoordinates anchor, SourceCoordinates start, SourceCoordinates end);
}
