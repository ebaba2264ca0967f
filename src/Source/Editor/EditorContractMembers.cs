// Members of the contract types (src/Contracts) that the editor core uses.
using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

// TextBuffer implements it; UndoManager and StructuredDocumentWalker subscribe and edit through it.
public partial interface IEditorHost
{
    event EventHandler<DocumentEventArgs> StateChanged;
    PriorityEventSource<IEditorHost, OpenEventArgs, ErrorCode2> SnapshotSource { get; }
    /// <summary>
    /// The params array lets a caller pass no edits at all; edits is then an empty array, not null.
    /// </summary>
    SourceCoordinates ResolveCoordinates(IEditRequestor requestor, params TextEdit2[] edits);
}

// EditorDocument implements it explicitly.
public partial interface IEditingHost
{
    EditingParameters GetParameters();
    // EditorCommandTarget's typing handler asks it for smart indentation.
    IEditorBehavior Language { get; }
}

// SymbolProviderBase.ConstantResult, ReferenceProviderBase's collectors.
public partial interface IConverter<T1>
{
    T1 Convert(ICommandHost host);
}

// TerminalPresenter.DocumentBackend, ItemizedProgressControl.SimpleBackend; ReferenceProviderBase calls it.
public partial interface ITokenizer
{
    /// <summary>
    /// The tokenizer may replace state through the ref, and the caller sees the replaced value
    /// after the call.
    /// </summary>
    IEnumerable<LexToken> TokenizeLine(FlaggedToken template, ref IComparable2 state);
}

// AugmentedDocumentView.SegmentLocator; StructuredDocumentWalker keeps one as the column hint.
public partial interface IRangeResolver
{
    /// <summary>
    /// A null result means the node has no position to resolve to.
    /// </summary>
    EditPosition? Resolve(IProjectNode node);
}

// EditorDocument's TrackingAnchor and FixedAnchor.
// TrackingAnchor and FixedAnchor are disposed to remove them; AugmentationSet tracks them as resources.
public partial interface ISpanBoundary : IDisposable
{
    INestedSource Line { get; }
    SourceCoordinates Position { get; }
    EditPosition ToVisualPosition();
    /// <summary>How many times an edit moved the anchor.</summary>
    int MoveCount { get; }
    Action2 AnchorFlags { get; }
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

// SegmentLocator's fragment runs: an enabled scope is shown as one run instead of its segments.
public partial interface IHasEnabled
{
    bool Enabled { get; }
}

// ReferenceProviderBase.OccurrenceList builds it; CompletionEngine(CompletionServices) reads Source, Filter, Logger.
public partial class CompletionServices
{
    /// <summary>
    /// All fields are readonly, so a CompletionServices never changes after its constructor has
    /// run.
    /// </summary>
    public readonly ITreeNode Source;
    public readonly SourceCoordinates Position;
    public readonly IDrawVisitor Filter;
    public readonly ILogger Logger;
    public readonly string Title;
    public readonly RenderOptions3 Options;

    /// <summary>
    /// Nothing is checked here: every argument, null included, is stored exactly as given.
    /// </summary>
    public CompletionServices(ITreeNode source, SourceCoordinates position, IDrawVisitor filter, ILogger logger, string title, RenderOptions3 options)
    {
        Source = source;
        Position = position;
        Filter = filter;
        Logger = logger;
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

    /// <summary>
    /// The array is stored by reference, so later writes to the caller's array show through Items.
    /// </summary>
    public FilterableItems(MessageKind kind, string symbol, TextRange2[] items)
    {
        Kind = kind;
        Symbol = symbol;
        Items = items;
    }
}
