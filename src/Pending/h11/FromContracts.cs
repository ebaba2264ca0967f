// Pending (H11, editor core): copies of declarations in the contract files src/ESPFetcher.2.cs and
// src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs (owner H3) that the editor files use.
// Delete each copy when its contract file is in the build.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public enum Action2 : int
{
    None = 0,
    Normal = 1,
    Force = 2,
}

// ESPFetcher.2.cs
public enum ActivationState : int {
    Inactive = 0,
    Active = 1,
}

// ESPFetcher.2.cs
public struct ChannelState {
    public BSPEngine.MCU Controller;
    public ProjectModel.NodeTree Status;
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public enum ClickKind : int
{
    Default = 0,
    Alternate = 1,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ConfirmationProvider
{
    DispatchContext Dispatcher { get; }
    bool? ConfirmYesNo(string question);
    bool ConfirmWithMemoryFlag(ref MeldeTia.Settings.YesNoAsk flag, string question);
}

// ESPFetcher.2.cs
public enum DisplayMode : int {
    Compact = 0,
    Expanded = 1,
}

// ESPFetcher.2.cs
public enum EditorCommand : int {
    None = 0,
    Cut = 1,
    Copy = 2,
    Paste = 3,
    Undo = 4,
    Redo = 5,
    SelectAll = 6,
    Find = 7,
    Replace = 8,
    Indent = 9,
    Outdent = 10,
}

// ESPFetcher.2.cs
public enum ErrorCode2 : int {
    None = 0,
    General = 1000,
    Network = 2000,
    NetworkTimeout = 2010,
    Io = 3000,
    IoPermission = 3010,
    Internal = 4000,
}

// ESPFetcher.2.cs
public interface IAccessPolicy {
    bool IsAllowed(ConfirmationProvider provider);
}

// ESPFetcher.2.cs
public interface IAnchoredDocument : IDisplayNameProvider {
    void Execute(TextRange2 range, string text);
    ZalmeZa.Editor.Coordinates.SourceCoordinates Anchor { get; set; }
}

// ESPFetcher.2.cs
public interface IBackgroundRunner {
    IHelpTopic RunFromBackgroundThread(ICommandHost host);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IByteSource
{
    byte[] LoadBytes(string name);
}

// ESPFetcher.2.cs
public interface ICaretTracker {
    ZalmeZa.Editor.Coordinates.SourceCoordinates CaretPosition { get; set; }
    void MoveCaret(ZalmeZa.Editor.Coordinates.SourceCoordinates position, SyncFlags flags);
    TextRange2 Selection { get; set; }
    event System.EventHandler<CoordinatesChangedEventArgs> SelectionChanged;
    bool CanUndo();
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IColumnMeta : ITokenRange, IHasSelection
{
    string Text { get; }
    IEditorHost2 Kind { get; }
}

// ESPFetcher.2.cs
public interface ICoordinateMap : IHasSelection {
    ZalmeZa.Editor.Coordinates.SourceCoordinates Translate(int offset);
}

// ESPFetcher.2.cs
public interface ICountable : IPositionSetter {
    int Count { get; }
}

// ESPFetcher.2.cs
public interface IDiagnosticSource {
    string Category { get; }
    string Message { get; }
    string Source { get; }
    string Code { get; }
    string Hint { get; }
    string Detail { get; }
    ProjectModel Build(RequestKey key, ISearchContext context);
    object Payload { get; }
    object Tag { get; set; }
}

// ESPFetcher.2.cs
public interface IDocumentManager : IDocumentRegistry, INode2 {
    void Attach(DocumentHost host);
    void Detach(DocumentHost host);
}

// ESPFetcher.2.cs
public interface IDocumentRegistry : INode2 {
    DocumentHost Root { get; }
    IDocumentManager OpenDocument(string path, ICommandRouter router = null);
    IDocumentOpener OpenFolder(string path, ICommandRouter router = null);
}

// ESPFetcher.2.cs
public interface IDrawVisitor {
    void Visit(ref IFileLocation location, IDescriptor descriptor, RenderOptions4 options);
}

// ESPFetcher.2.cs
public interface IEditingSession : System.IDisposable {
    void Register(int line, ILineItem item);
    void Register(IPageLoader loader, ILineItem item);
    void Track(System.IDisposable resource);
    void Bind(IEditorController controller, ZalmeZa.Editor.Coordinates.SourceCoordinates position, IVisualLine line);
    void Subscribe(ILayoutProvider provider);
    System.IDisposable Scope(bool enabled = true);
    void Dispatch(PathOptions options);
    ILoaderHost GetHost();
    void Move(int from, int to);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IEditorController : IEditorSession, DocumentHost, IDisposable, IEditingHost
{
    void Close();
    ISpanBoundary Insert(ZalmeZa.Editor.Coordinates.SourceCoordinates position, Action2 action, IVisualLine line = null);
    void Undo();
    IEditingSession Capture();
    ZalmeZa.Editor.Coordinates.SourceCoordinates Resolve(EditPosition position);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IEditorHost2
{
    LayoutFlags Flags { get; }
    object RawValueForColorMapping { get; }
    object PresenterCache { get; set; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IEditorSession : DocumentHost, IDisposable, IEditingHost
{
    IEditorHost Document { get; }
    ICaretTracker Caret { get; }
    IEditorBehavior Editor { get; }
    event EventHandler<FlagsEventArgs> Changed;
    EditPosition Selection { get; set; }
    EditRange Mode { get; set; }
    ILayoutEngine Ruler { get; }
    int LineCount { get; }
    IEnumSink<FontStyle2> Markers { get; }
    void SetReadOnly(bool readOnly);
    LexToken ResolvePosition(ZalmeZa.Editor.Coordinates.SourceCoordinates position, ClickKind kind = ClickKind.Default);
    Padding Snapshot();
    void Restore(Weekday day, int value);
}

// ESPFetcher.2.cs
public interface IEntryProvider {
    System.Collections.Generic.IEnumerable<IPairHolder> GetEntries();
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
internal interface IFlagged
{
    bool AltersLine { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IFocusable2 : IRangePair, IVisualLine
{
    bool IsFocused { get; }
    void SetFocus(bool focus, FocusReason reason);
    ITokenRange Focused { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IHasCount
{
    int Count { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IHasIcon
{
    IDocumentContext2 Icon { get; }
}

// ESPFetcher.2.cs
public interface IHighlightable {
    bool IsHighlighted { get; set; }
    event System.EventHandler Changed;
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IHighlighter<T1> where T1 : struct, Enum
{
    int Generation { get; }
    IEnumerable<EnumRange<T1>> GetHighlightBlocks();
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
internal interface IIndexedCollection : IEnumerable<AugmentedDocumentView.ViewLine>, System.Collections.IEnumerable
{
    int Count { get; }
    AugmentedDocumentView.ViewLine this[int index] { get; }
}

// ESPFetcher.2.cs
internal interface IItemStream : IIndexedCollection, System.Collections.Generic.IEnumerable<AugmentedDocumentView.ViewLine>, System.Collections.IEnumerable {
    event System.EventHandler<SelectionChangedEventArgs2> Added;
    event System.EventHandler<SegmentChangedEventArgs> Removed;
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IItemsSource2
{
    IEnumerable<INode> Items { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ILayoutEngine : IPositionMapper
{
    IProgressTracker Layout { get; }
    IEnumerable<IProjectNode> Measure(IProjectNode node, int start, int end, bool inclusive);
    IEnumerable<IHasSelection> Wrap(IProjectNode node, IHasSelection selection, int start, int end);
    int? Distance(EditPosition from, EditPosition to);
    IRangeResolver Locate(EditPosition position);
    ILayoutProvider Anchor { get; }
}

// ESPFetcher.2.cs
public interface ILineEditListener : IEditRequestor {
    Overrides OnLinesEdited(EditTranslation translation);
}

// ESPFetcher.2.cs
public interface ILineIndex : IDisplayNameProvider, ILineLookup, ICoordinateMapper {
    int LineCount { get; }
    int GetLineLength(int line);
    LineRange2 GetTokenAt(ZalmeZa.Editor.Coordinates.SourceCoordinates position);
}

// ESPFetcher.2.cs
public interface ILoaderHost : IEditorController, IEditorSession, DocumentHost, System.IDisposable, IEditingHost {
    IPageLoader GetLoader(int index, ItemFlags flags = ItemFlags.None);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ILockable : IDisposable
{
    bool IsLocked { set; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IMatcher
{
    bool Matches(IEditRequestor requestor, params TextEdit2[] edits);
}

// ESPFetcher.2.cs
public interface IMessageSender {
    void Send(INode2 target, string message, object[] args);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface INamed2
{
    string Name { get; set; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface INestedSource : IProjectNode
{
    IEnumerable<ISpanBoundary> GetItems();
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface INode2
{
    IComponentHost Data { get; }
    INode2 Parent { get; }
    PathSegment2 Children { get; }
    ICommandRouter Layout { get; }
}

// ESPFetcher.2.cs
public interface IPageLoader {
    IToggleable Fetch(int first, int count, IHasEnabled enabled = null);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IPairHolder
{
    ITokenRange First { get; }
    ITokenRange Second { get; set; }
    IHasEnabled Owner { get; }
}

// ESPFetcher.2.cs
public interface IParserCheck {
    System.Nullable<bool> TryParse(string text, int position, char character);
}

// ESPFetcher.2.cs
public interface IPositionMapper {
    ZalmeZa.Editor.Coordinates.SourceCoordinates ToSource(EditPosition position);
    EditPosition ToPosition(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IPositionSetter
{
    ZalmeZa.Editor.Coordinates.SourceCoordinates Position { set; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IProgressTracker
{
    int Total { get; }
    double Ratio { get; set; }
    void Advance(IProjectNode node, int amount);
    void Reset();
    IProjectNode Source { get; }
    int Index { get; set; }
}

// ESPFetcher.2.cs
public interface IProjectNode {
    ik9 Settings { get; set; }
    string Key { get; }
    TokenCategory Source { get; }
    ItemFlags Kind { get; }
    System.Collections.Generic.IEnumerable<ILineItem> GetItems(bool recursive);
    IProjectNode Parent { get; }
    EditPosition Lookup(int index, ClickKind kind);
}

// ESPFetcher.2.cs
public interface IRangePair : IVisualLine {
    ISpanBoundary Start { get; }
    ISpanBoundary End { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IRestorable : IRelatedGroupRequestor
{
    bool IsRestoringSavedState { get; }
}

// ESPFetcher.2.cs
public interface ISelectionSession : System.IDisposable {
    void Commit();
    void Apply(ZalmeZa.Editor.Coordinates.SourceCoordinates position, SyncFlags flags);
}

// ESPFetcher.2.cs
public interface IServiceRegistry {
    IConverter<Contracts.IEditorContext> Find(Contracts.IContextSource source);
    SemanticContracts.IDefinitionResult Get(SemanticContracts.DefinitionRequest request);
    IConverter<FilterableItems> Lookup(ReferenceModel.ReferenceRequest request);
    IConverter<ITokenSizer> Query(RuleHolder.IRuleSource source);
}

// ESPFetcher.2.cs
public interface IStartable {
    void Start();
}

// ESPFetcher.2.cs
public interface IStateRestorable : IRelatedGroupRequestor {
    EditState RestoredState { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IStyleable : IVisualLine
{
    void Apply(ISpanBoundary boundary);
}

// ESPFetcher.2.cs
public interface ISyncableView : ILayoutEngine, IPositionMapper {
    void SetActive(bool active);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ITagProvider
{
    void OnLineTokenized(ScanOperation operation);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IToggleable : IVisualLine
{
    bool IsEmpty { get; set; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ITokenRange : IHasSelection
{
    int Length { get; }
    ItemFlags Kind { get; }
}

// ESPFetcher.2.cs
public interface ITokenSizer {
    CompletionServices Measure(ILineIndex index, ZalmeZa.Editor.Coordinates.SourceCoordinates position);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IToolProvider
{
    DocumentInfo[] Tools { get; }
}

// ESPFetcher.2.cs
public interface ITreeNode {
    IDescriptor[] Children { get; }
    bool HasChildren { get; }
    bool IsExpanded { get; }
    int Depth { get; }
    IUnitInfo[] Siblings { get; }
    IUnitInfo Parent { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IUnitInfo
{
    string Symbol { get; }
    uint Code { get; }
    char Separator { get; }
    Enum Kind { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IValidatable : IParserCheck
{
    bool Validate(EditorAction action);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public enum ItemFlags : int
{
    None = 0,
    One = 1,
    Two = 2,
    Four = 4,
    Eight = 8,
    Hidden = 16,
    Collapsed = 32,
}

// ESPFetcher.2.cs
[System.Flags] public enum LayoutFlags : int {
    None = 0,
    Visible = 1,
    Enabled = 2,
    Focusable = 4,
    Bordered = 8,
    Transparent = 16,
    Hidden = 32,
    Excluded = 64,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public enum MatchMode : int
{
    None = 0,
    First = 1,
    Second = 2,
    Folded = 3,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public enum Mode2 : int
{
    None = 0,
    Backward = 1,
}

// ESPFetcher.2.cs
public enum Modifiers : int {
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Super = 64,
    Command = 32,
    Option = 16,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public delegate void Notifier<T1>(T1 sender, string name, object value);

// ESPFetcher.2.cs
public delegate void PairHandler<T1, T2>(T1 first, T2 second);

// ESPFetcher.2.cs
[System.Flags] public enum RenderOptions4 : int {
    None = 0,
    Highlight = 2,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public enum Strength : int
{
    None = 0,
    Normal = 1,
    Strong = 2,
}

// ESPFetcher.2.cs
[System.Flags] public enum SyncFlags : int {
    None = 0,
    Read = 1,
    Write = 2,
    Append = 4,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
[Flags]
public enum TextFlags : int
{
    None = 0,
    Read = 1,
    Write = 2,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public enum ToggleState2 : int
{
    Off = 0,
    On = 1,
}

// ESPFetcher.2.cs
public interface IComponentHost {
    IMessageSender GetSender(CommandContext context);
    ICommandHandler Context { get; }
    ILoggerScope Settings { get; }
    IStartable CreateStarter();
}

// ESPFetcher.2.cs
public interface IDocumentOpener : INode2 {
    IDocumentManager Open(string path, ICommandRouter router = null);
}

// ESPFetcher.2.cs
public interface IHelpTopic {
    string Summary { get; }
    LineSpan[] Hyperlinks { get; }
}

// ESPFetcher.2.cs
public interface ILineLookup {
    int GetLineNumber(ZalmeZa.Editor.Coordinates.SourceCoordinates position);
}

// ESPFetcher.2.cs
public struct RequestKey {
    public string Id;
}

// ESPFetcher.2.cs
public interface IEditorPair {
    IEditorView Primary { get; }
    SourceToken Secondary { get; }
}

// ESPFetcher.2.cs
public enum MessageKind : int {
    None = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    Fatal = 4,
    Debug = 5,
    Trace = 6,
    Notice = 7,
    Success = 8,
    Progress = 9,
    Cancelled = 10,
    Skipped = 11,
    Queued = 12,
    Started = 13,
    Finished = 14,
    Paused = 15,
    Resumed = 16,
    Timeout = 17,
    Retry = 18,
    Unknown = 19,
}

// ESPFetcher.2.cs
public enum ReportKind : int {
    None = 0,
    Summary = 1,
    Detailed = 2,
    Full = 3,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IEditorView : IAnchoredDocument, IDisplayNameProvider, ILineIndex, ILineLookup, ICoordinateMapper, IUndoable, ISourceLocator
{
    string GetLine(int line);
    TextRange2 Caret { get; set; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ISourceLocator : ILineIndex, IDisplayNameProvider, ILineLookup, ICoordinateMapper
{
    ZalmeZa.Editor.Coordinates.SourceCoordinates GetPosition();
}

// ESPFetcher.2.cs
public interface IAccessHolder {
    IAccessPolicy Policy { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IProvider : IComparable2
{
    LexToken Create();
}

// ESPFetcher.2.cs
public interface IReadOnlyView : IEditRequestor {
    bool IsReadOnly { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
internal interface IReadyState : IEditRequestor
{
    bool IsReady { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ISegmentList : ILineItem
{
    IPageLoader[] Segments { get; }
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ITimeoutSettings : IDescriptor
{
    int? Timeout { get; }
    int? ReadTimeout();
    int? WriteTimeout();
}

// ESPFetcher.2.cs
[System.Flags] public enum ReadOptions : int {
    None = 0,
    Recursive = 1,
    Hidden = 2,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IHitTester
{
    bool Hit(System.Windows.UIElement element, System.Windows.Rect area);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
internal interface IInlineHost : IScope
{
    int LastLayoutGeneration { get; set; }
    ILayoutElement Presenter { get; }
    bool EnsureIsAttachedToDestination();
    bool IsBroken { get; }
    int InlineX { get; set; }
    int SubLineIfWrapped { get; set; }
    int InlineWidth { get; set; }
    void DetachFromElement();
}

// ESPFetcher.2.cs
public interface ILayoutElement {
    Severity LayoutKind { get; }
    IControlsLayer Destination { get; }
    System.Windows.Size Measure(System.Windows.Size availableSize);
    void ArrangeOnLayer(ILineView line, LayerClip clip);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface IAdvancedPresenter : ILayoutElement
{
    AutoRenderVisual Host { get; }
}

// ESPFetcher.2.cs
public enum Severity3 : int {
    Hidden = 0,
    Info = 1,
    Low = 2,
    Medium = 3,
    High = 4,
    Critical = 5,
    Fatal = 6,
    Pressed2 = 7,
    Released = 8,
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ISelectionExtender : ISelectionHandler
{
    void Extend(ZalmeZa.Editor.Coordinates.SourceCoordinates anchor, ZalmeZa.Editor.Coordinates.SourceCoordinates start, ZalmeZa.Editor.Coordinates.SourceCoordinates end);
}

// VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs
public interface ISelectionHandler
{
    SpanMapping[] Ranges { get; }
    bool Contains(TextRange2 range);
    bool TryMove(ref ZalmeZa.Editor.Coordinates.SourceCoordinates position, bool forward = true, ChangeTracker.MappingMode mode = ChangeTracker.MappingMode.Default);
    ZalmeZa.Editor.Coordinates.SourceCoordinates Move(ZalmeZa.Editor.Coordinates.SourceCoordinates position, ChangeTracker.MappingMode mode, bool forward = true, bool strict = false);
    bool Check(TextRange2 range);
}
