// Members of the contract types, taken from the callers and implementers named beside each.
// The members under #if CONTRACT_MEMBERS wait for types nobody holds yet or whose files are out of the build:
// FlaggedToken (Source/Editor/FlaggedToken.cs), PathTransformArgs (ESPFetcher/FilesAndLists/PathTransformArgs.cs),
// ReplaceOptions (symbol index), OutlineDocument and PersistentScopeOrigin (diff and outline). Move each out of the
// #if when its type is in the build.
using System;
using System.Collections.Generic;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

// TextBuffer implements it; UndoManager and StructuredDocumentWalker subscribe and edit through it.
public partial interface IEditorHost
{
    event EventHandler<DocumentEventArgs> StateChanged;
    PriorityEventSource<IEditorHost, OpenEventArgs, ErrorCode2> SnapshotSource { get; }
    SourceCoordinates ResolveCoordinates(IEditRequestor requestor, params TextEdit2[] edits);
}

// EditorDocument implements it explicitly.
public partial interface IEditingHost
{
    EditingParameters GetParameters();
}


// SymbolProviderBase.ConstantResult, ReferenceProviderBase's collectors.
public partial interface IConverter<T1>
{
    T1 Convert(ICommandHost host);
}



// AugmentedDocumentView.SegmentLocator; StructuredDocumentWalker keeps one as the column hint.
public partial interface IRangeResolver
{
    EditPosition? Resolve(IProjectNode node);
}

// TerminalLine; the terminal's command attachment reads Evaluate() and Result.
public partial interface IResultSource
{
    IHelpTopic Status { get; }
    LineBlocks Evaluate();
}

// The editor's line views (layers, selection and annotation renderers).
public partial interface ILineView
{
    IProjectNode Line { get; }
    ILayoutInvalidator Rebuilder { get; }
    MatchMode ViewMode { get; }
}

// EditorDocument's TrackingAnchor and FixedAnchor.
public partial interface ISpanBoundary
{
    INestedSource Tree { get; }
}

// ReferenceProviderBase reads .Secondary.
public static partial class ReferenceModel
{
    public partial interface ReferenceRequest : IEditorPair { }
}

public static partial class RuleHolder
{
    public partial interface IRuleSource : IEditorPair { }
}

// ReferenceProviderBase.OccurrenceList builds it; CompletionEngine(CompletionServices) reads mg9, gw, d18.
public partial class CompletionServices
{
    public readonly ITreeNode mg9;
    public readonly SourceCoordinates Position;
    public readonly IDrawVisitor gw;
    public readonly ILogger d18;
    public readonly string Title;
    public readonly RenderOptions3 Options;

    public CompletionServices(ITreeNode source, SourceCoordinates position, IDrawVisitor filter, ILogger logger, string title, RenderOptions3 options)
    {
        mg9 = source;
        Position = position;
        gw = filter;
        d18 = logger;
        Title = title;
        Options = options;
    }
}

// ReferenceProviderBase.LineMatchCollector: the references of a symbol.
public partial class FilterableItems
{
    public readonly MessageKind Kind;
    public readonly string Symbol;
    public readonly TextRange2[] Items;

    public FilterableItems(MessageKind kind, string symbol, TextRange2[] items)
    {
        Kind = kind;
        Symbol = symbol;
        Items = items;
    }
}


#if CONTRACT_MEMBERS
// TerminalPresenter.DocumentBackend, ItemizedProgressControl.SimpleBackend; ReferenceProviderBase calls it.
public partial interface ITokenizer
{
    IEnumerable<LexToken> TokenizeLine(FlaggedToken template, ref IComparable2 state);
}

public partial class OutlineNode
{
    public readonly OutlineDocument Document;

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
