// Members of the contract types whose own types are not in the build yet (they live in ESPFetcher.2.cs,
// Interop.cs or files that wait on them). Taken from the callers and implementers named beside each.
// Define CONTRACT_MEMBERS (or remove the #if) once ESPFetcher.2.cs and Interop.cs are in the build.
#if CONTRACT_MEMBERS
using System;
using System.Collections.Generic;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

// SnippetMerger asks it for the editing parameters of a file.
public partial interface IParameterProvider
{
    EditingParameters GetEditingParameters(DocumentPath path);
}

// The path transformer resource of FileSelector, FolderSelector and ExpandableListEditor.
public partial interface IVisitor
{
    void Visit(PathTransformArgs args);
    void VisitTail(FsAccessorRequestArgs args);
}

// SymbolCache.WatchUpdate and VolumeBuilder.
public partial interface IWatchSession
{
    void Report(FileKey key, ReplaceOptions flags);
}

// SmartTextBox.
public partial interface ICompletionProvider
{
    OpenState Complete(string text, int caretIndex, TextChangeInfo change);
}

// The editor's line views (layers, selection and annotation renderers).
public partial interface ILineView
{
    IProjectNode Line { get; }
    ILayoutInvalidator Rebuilder { get; }
    MatchMode ViewMode { get; }
}

// An outline node wraps a syntax item (SemanticOutline.CreatePlaceholderNode: new OutlineNode(null, item, null, 0)).
public partial class OutlineNode
{
    public readonly ISyntaxItem Target;
    public readonly OutlineDocument Document;
    public readonly int Index;

    public OutlineNode(OutlineNode parent, ISyntaxItem target, OutlineDocument document, int index)
    {
        Parent = parent;
        Target = target;
        Document = document;
        Index = index;
        if (target != null)
        {
            Flags = target.Kind;
            Identity = target.Scope;
        }
    }

    public TextRange2 Location => Target?.Owner ?? TextRange2.Invalid;

    public SourceCoordinates Coordinates => Target?.Position ?? SourceCoordinates.Invalid;
}

namespace ZalmeZa.Parsing.SemanticOutline
{
    // DocumentScopeSource.CreateScope sets it.
    public partial class PersistentScope
    {
        public PersistentScopeOrigin Origin;
    }
}
#endif
