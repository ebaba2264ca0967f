// Interfaces that the contract files (ESPFetcher.2.cs, Interop.cs) and their implementers name.
// Each carries the members its callers and implementers use (some are completed in partial parts beside the code
// that uses them).

public interface IBufferInfo { }
/// <summary>
/// Non-partial and empty, like the other such interfaces here, so it can gain no members elsewhere
/// and is a pure marker type.
/// </summary>
public interface IChangeTracker { }
public interface IColorTimings { }
public interface IColumnInfo { }
public interface ICommandHandler { }
public interface ICommandRouter
{
    /// <summary>
    /// Gives the registry whose FindForPath returns the router for a file path, so one router can
    /// hand a file's commands to another.
    /// </summary>
    IDocumentTypeRegistry DocumentTypes { get; }
    /// <summary>
    /// Bundles the node, the target that implements the command and the dispatch mode into a
    /// CommandInvocation.
    /// </summary>
    CommandInvocation CreateInvocation(INode2 node, Dravidor.ObjectSystem.ISystematicCommandTarget target, DispatchMode mode);
}
public interface IComparable2 { }
public partial interface ICompletionProvider
{
    Dravidor.GUI.WPF.SmartTextEditors.BasicCompletionSuggestion[] FilteredSuggestions { get; }
    /// <summary>
    /// Edits the text and the selection start in place, by ref, for the chosen suggestion and the
    /// character that committed it.
    /// </summary>
    void Apply(ref string text, ref int selectionStart, Dravidor.GUI.WPF.SmartTextEditors.BasicCompletionSuggestion suggestion, char commitChar);
    void Reset();
    /// <summary>
    /// Takes the whole text, the caret index and the change that triggered it, and returns an
    /// OpenState.
    /// </summary>
    OpenState Complete(string text, int caretIndex, TextChangeInfo change);
}
public interface IControlsLayer { }
public partial interface IConverter<T1> { }
public interface ICoordinateMapper { }
public interface IDecoratedText { }
public interface IDocumentComponent { }
public interface IDocumentContext2 { }
public interface IDocumentInfo { }
public interface IDocumentSession { }
public interface IEditRequestor { }
public partial interface IEditingHost { }
public interface IEditorContextData { }
/// <summary>
/// Only the path is required, so any object with a DocumentPath can serve as an editor document
/// here.
/// </summary>
public interface IEditorDocument
{
    ZalmeZa.Documents.DocumentPath Path { get; }
}
public partial interface IEditorHost
{
    object Tag { get; }
    bool IsEnabled { get; set; }
    bool IsEmpty { get; }
    string Text { get; set; }
    int Depth { get; }
    TextLine GetEntry(int index);
    string[] GetNames(bool withTerminators);
    System.IDisposable Subscribe(IRelatedGroupRequestor requestor, string name = null, bool throwIfNested = false);
}
public interface IFactoryProduct { }
public interface IFileSink { }
public partial interface IHasEnabled { }
public interface IHasPosition
{
    // A symbol found in the symbol index (SymbolCache.SymbolHit) and whether it has children there.
    FileKey Position { get; }
    bool IsValid { get; }
}
public interface IHasSelection
{
    IScope Selection { get; }
}
public interface IItemSession
{
    string Title { get; }
}
public interface ILayoutProvider { }
public interface ILineItem { }
public partial interface ILineView
{
    System.Windows.Rect InlineAreaRelativeToLine { get; }
    System.Windows.Rect EntireAreaRelativeToLine { get; }
    System.Windows.Rect NonWhitespaceTextAreaRelativeToLine { get; }
    IControlsLayer InteractiveControlsLayer { get; }
    IControlsLayer SelectionHighlightLayer { get; }
    IControlsLayer BelowSelectionHighlightLayer { get; }
    IControlsLayer StaticOverlayLayer { get; }
    SubLineList SubLines { get; }
}
public interface ILocalizedText { }
public interface ILoggerScope { }
public interface IMessageSink { }
public interface INamed { }
/// <summary>
/// Unlike the empty INamed above, it carries the Name property.
/// </summary>
public interface INamedEntity
{
    string Name { get; }
}
public interface INode
{
    string Text { get; }
    object Value { get; }
    /// <summary>
    /// Children are INode too, so a whole tree can be walked through this interface alone.
    /// </summary>
    INode[] Children { get; }
    void Refresh();
}
public interface IObserverRegistry<T1, T2> { }
public interface IOutputTarget { }
public partial interface IParameterProvider { }
public interface IPathFormatter { }
public interface IProjectComponent { }
public interface IQueryHandler { }
public partial interface IRangeResolver { }
public interface IReferenceResolver { }
public interface IRegistry { }
public interface IRelatedGroupRequestor { }
public interface IRemoteHost { }
public interface IRequestHandler { }
public interface IResetTarget { }
public interface IResolverBase { }
public interface IResourceLocation { }
public partial interface IResultSource
{
    BatchCommand Result { get; }
    IHelpTopic Status { get; }
    LineBlocks Evaluate();
}
public interface IScope { }
public interface IScriptItem { }
public interface ISearchContext { }
//A command parsed into what a ProcessRunner starts (ProcessFactory.Parse)
public interface IShellProcess
{
    string Command { get; }
    string Arguments { get; }
    string WorkingDirectory { get; }
    ZalmeZa.Commands.ModifiedEnvirionment Environment { get; }
}
public interface ISinkBase { }
public partial interface ISpanBoundary
{
    IVisualLine Behavior { get; }
}
public interface ITemplateEngine { }
public interface ITextLine { }
public partial interface ITokenizer { }
public interface ITrackable { }
public interface IUndoable { }
public interface IValueInspector { }
public interface IValueOwner { }
// The path transformer resource of FileSelector, FolderSelector and ExpandableListEditor.
public partial interface IVisitor
{
    /// <summary>
    /// Both return void, so any result has to pass through the argument objects or the visitor's
    /// own state.
    /// </summary>
    void Visit(PathTransformArgs args);
    void VisitTail(FsAccessorRequestArgs args);
}
public interface IVisualLine { }
public partial interface IWatchSession : System.IDisposable
{
    /// <summary>
    /// Besides Finish and Report, implementers must supply Dispose, since the interface extends
    /// IDisposable.
    /// </summary>
    void Finish();
    void Report(FileKey key, ReplaceOptions flags);
}
public interface IWatchTarget { }
public interface IWritableVolume { }
public interface IZoomable { }

/// <summary>
/// Same shape as System.EventHandler but a distinct delegate type, so a ChangeHandler and an
/// EventHandler cannot be assigned to each other.
/// </summary>
public delegate void ChangeHandler(object sender, System.EventArgs e);
