// Copies from the contract files ESPFetcher.2.cs and Interop.cs (out of the build until H3 brings them in):
// what the caret-following outline (CaretOutlineController) and its nodes need.
using System;
using ZalmeZa.Editor.Coordinates;

// Interop.cs has only None; CodeEditingSessionFileProvider (TextEditRange) exports by String (whole item),
// Number (head up to the terminator), Ident (head lines) and Keyword (tail lines).
public enum TokenKind : int
{
    None = 0,
    String = 1,
    Number = 2,
    Ident = 3,
    Keyword = 4,
}

[Flags] public enum WatchOptions : int {
    None = 0,
    IncludeSubdirs = 1,
    Recursive = 2,
}

public interface IAnchoredDocument {
    void Execute(TextRange2 range, string text);
    SourceCoordinates Anchor { get; set; }
}

// The editor view the outline follows (only the members the outline uses).
public interface IEditorSurface2 : IAnchoredDocument {
    event Action<SourceCoordinates> CaretMoved;
}

public interface IVisitor2
{
    void Visit(SemanticOutlineDiff diff);
}

public interface IRowUpdater
{
    void OnNodesChanged();
    IDisposable HoldRowUpdating();
}

public interface IInvalidator
{
    void Invalidate(TextRange2 range, bool immediate);
    // PresentableSemanticOutlineNode.CompleteChanges calls it on the outline's view settings (not in Interop.cs).
    void CompleteChanges(TextRange2 range, bool removeFromView);
}

public interface ILinkHandler
{
    OutlineNode Link { get; }
}

public delegate void PairHandler<T1, T2>(T1 first, T2 second);

public interface IStyledItem : ISyntaxTree
{
    IValueInspector Style { get; }
}

namespace MeldeTia.Trees.Presentable { }
