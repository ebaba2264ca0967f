/*
 * Declares shared contracts for an editor and tooling application: plain data structs, state and
 * flag enums, delegates, and interfaces that have no implementation. The only code that runs is
 * two default interface members, each forwarding one property to another. Many interfaces build on
 * others by inheritance, and several take or return each other, so a caller moves from one
 * contract to the next. Examples are a loader host handing out page loaders, a registry opening
 * document managers, and a layout provider starting disposable layout passes. Flag enums give each
 * member its own bit so members combine with bitwise OR, and default parameter values fix what
 * callers get when they omit arguments.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System;

/// <summary>
/// As a struct, ChannelState is copied on assignment, so setting Controller or Status on a copy
/// leaves the original value unchanged.
/// </summary>
public struct ChannelState {
    public BSPEngine.MCU Controller;
    public ProjectModel.NodeTree Status;
}

public interface IDockPanel {
    System.Windows.FrameworkElement Control { get; }
    Dravidor.GUI.Portable.AdvancedEditor.PortableDirection Edge { get; }
    int Order { get; }
}

/// <summary>
/// Each member is a separate bit, so styles combine with bitwise OR: Bold | Underline is 1 | 4 = 5,
/// and (style &amp; TextStyles.Italic) != 0 tests for a single style.
/// </summary>
[System.Flags]
public enum TextStyles : int {
    Bold = 1,
    Italic = 2,
    Underline = 4,
    /// <summary>
    /// Strikethrough takes 16, so no member holds bit 8, and a value with bit 8 set carries no
    /// named style in that position.
    /// </summary>
    Strikethrough = 16,
    Highlight = 32,
}

public interface IBreakpointHost {
    StatusReport Owner { get; }
    bool CanHandle(int value);
}

public interface IActivatable2 {
    bool IsCancellationRequested { get; }
}

public interface ILabelStore {
    string GetLabel(System.Windows.FrameworkElement element);
    void SetLabel(System.Windows.FrameworkElement element, string label);
}

public interface IItemSource {
    IPathResolver2 Provider { get; }
    /// <summary>
    /// position is passed by ref, so the implementation can update the caller's variable, and the
    /// next call can start from the value the previous call left there.
    /// </summary>
    SourceItem[] ReadItems(ref int position);
    IItemSession Session { get; }
    void Refresh();
    bool IsBusy { get; }
    event System.EventHandler Changed;
}

/// <summary>
/// Values rise from 0 to 3, so numeric comparisons order priorities; priority &gt;= Priority2.High
/// is true only for High and Critical.
/// </summary>
public enum Priority2 : int {
    Low = 0,
    Normal = 1,
    High = 2,
    Critical = 3,
}

public interface IResizable2 {
    double MinWidth { get; }
    double Width { get; set; }
}

public interface IEditorPair {
    IEditorView Primary { get; }
    SourceToken Secondary { get; }
}

/// <summary>
/// Convert yields a T1 from a ConversionInput; IAdapterFactory.Adapt takes one of these converters
/// and returns an emitter with the same two type arguments.
/// </summary>
public interface IConverter3<T1, T2> {
    T1 Convert(ConversionInput input);
}

/// <summary>
/// PairCallback, DataHandler and PairHandler share one signature, but C# treats them as distinct
/// delegate types, so an instance of one cannot be assigned to another without wrapping it.
/// </summary>
public delegate void PairCallback<T1, T2>(T1 first, T2 second);

/// <summary>
/// Members are numbered in sequence from 0 to 19, so an uninitialised MessageKind field is None,
/// its default value of 0.
/// </summary>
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

/// <summary>
/// IItemCollectionSource keeps these items in an ObservableCollection and adds a Create method;
/// Build returns an IReleasable for each item.
/// </summary>
public interface IBuildableItem {
    string Title { get; }
    IReleasable Build();
}

/// <summary>
/// Any tool window is also a DocumentHost and IDisposable; IKeyHandlingTool extends it with
/// PreviewKeyPress. Icon and Control are typed object, so the consumer must cast or inspect them.
/// </summary>
public interface IToolWindow : DocumentHost, System.IDisposable {
    string Name { get; }
    object Icon { get; }
    object Control { get; }
    event System.EventHandler TitleChanged;
    event System.EventHandler RequestActivation;
    event System.EventHandler RequestClose;
    void OnFocusStateChanged(PriorityLevel state);
}

/// <summary>
/// Low is one 64-bit word and Words is an array of them. In default(BitSet) Words is null, and
/// copying the struct copies only the array reference, so the two copies share the same Words
/// array.
/// </summary>
public struct BitSet {
    public ulong Low;
    public ulong[] Words;
}

public interface IKeyedSource {
    IWorkItem Root { get; }
}

/// <summary>
/// Numbered in sequence from 0, so default(JobState2) is Idle.
/// </summary>
public enum JobState2 : int {
    Idle = 0,
    Running = 1,
    Paused = 2,
    Stopped = 3,
    Completed = 4,
    Failed = 5,
    Aborted = 6,
}

/// <summary>
/// In default(FileReference) Path is null and Position has its own default value.
/// </summary>
public struct FileReference {
    public ResourceInfo Position;
    public string Path;
}

public enum ToggleState3 : int {
    Off = 0,
    On = 1,
}

public interface IContainerOwner {
    IEditorView Container { get; }
}

public interface IQueryRunner {
    string CommandText { get; }
    /// <summary>
    /// Status text reaches the caller through a StatusCallback, whose bool argument lets a single
    /// delegate receive both normal and error lines.
    /// </summary>
    ArgumentSet Execute(string command, System.Collections.Generic.Dictionary<string, string> variables, System.Collections.Generic.Dictionary<string, string> environment, StatusCallback callback);
    string WorkingDirectory { get; }
    string Environment { get; }
    string Output { get; }
}

public interface IMessageSender {
    /// <summary>
    /// args is declared without params, so callers must build the object array themselves rather
    /// than list values inline.
    /// </summary>
    void Send(INode2 target, string message, object[] args);
}

/// <summary>
/// Tag is the only settable member, which lets a consumer attach its own object to an otherwise
/// read-only diagnostic; Build takes a RequestKey and a search context.
/// </summary>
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

public interface ITypeProvider {
    System.Type[] SupportedTypes { get; }
}

public interface IPageLoader {
    /// <summary>
    /// enabled defaults to null, so Fetch(0, 50) passes null for it. ILoaderHost.GetLoader hands
    /// out loaders of this type, and IEditingSession.Register accepts one.
    /// </summary>
    IToggleable Fetch(int first, int count, IHasEnabled enabled = null);
}

public interface ITextDecorator : IDecoratedText {
    string Prefix { get; }
    string Suffix { get; }
}

public interface IRangePair : IVisualLine {
    ISpanBoundary Start { get; }
    ISpanBoundary End { get; }
}

/// <summary>
/// Wrapping the ulong in a struct gives it a distinct type, so a SlotToken cannot be passed where a
/// plain ulong is expected; default(SlotToken) holds 0.
/// </summary>
public struct SlotToken {
    public ulong Value;
}

/// <summary>
/// Read | Write is 3; ISelectionSession.Apply and ICaretTracker.MoveCaret take these flags together
/// with a position.
/// </summary>
[System.Flags] public enum SyncFlags : int {
    None = 0,
    Read = 1,
    Write = 2,
    Append = 4,
}

public interface IArchiveEntry {
    string Name { get; }
    long Size { get; }
    BreakpointInfo[] GetEntries();
}

public interface IColumnInfo2 {
    string Header { get; }
    int Index { get; }
}

public interface ISelectionSession : System.IDisposable {
    void Commit();
    void Apply(ZalmeZa.Editor.Coordinates.SourceCoordinates position, SyncFlags flags);
}

public interface ICaretTracker {
    ZalmeZa.Editor.Coordinates.SourceCoordinates CaretPosition { get; set; }
    /// <summary>
    /// Default interface member: unless an implementation supplies its own, reading Coordinates
    /// returns CaretPosition, so both properties give the same value.
    /// </summary>
    ZalmeZa.Editor.Coordinates.SourceCoordinates Coordinates => CaretPosition;
    /// <summary>
    /// Unlike the CaretPosition setter, MoveCaret also takes SyncFlags, letting the caller qualify
    /// the move with Read, Write or Append bits.
    /// </summary>
    void MoveCaret(ZalmeZa.Editor.Coordinates.SourceCoordinates position, SyncFlags flags);
    TextRange2 Selection { get; set; }
    event System.EventHandler<CoordinatesChangedEventArgs> SelectionChanged;
    bool CanUndo();
}

public interface IColoredTextSource {
    MeldeTia.Text.ColoredTextBlockCollection GetBlocks();
    event System.EventHandler BlocksChanged;
}

/// <summary>
/// The result type comes first: T1 is the return type and T2 to T5 are the four arguments, so
/// ValueMapper&lt;string, int, int, int, int&gt; maps four ints to a string.
/// </summary>
public delegate T1 ValueMapper<T1, T2, T3, T4, T5>(T2 first, T3 second, T4 third, T5 fourth);

public enum DisplayMode : int {
    Compact = 0,
    Expanded = 1,
}

public interface IPackageSource {
    string Title { get; }
    string Author { get; }
    string Version { get; }
    /// <summary>
    /// The IProgressSink argument gives the implementation ReportProgress for updates and
    /// AbortRequested to check while it produces the stream.
    /// </summary>
    System.IO.Stream OpenStream(IProgressSink progress);
    System.DateTime GetTimestamp();
}

public interface ISymbolSet {
    System.Collections.Generic.IEnumerable<IPathHolder> Entries { get; }
}

/// <summary>
/// In default(ExportOptions) IsEnabled and Compressed are false, Scale is 0 and Format is null.
/// IScanner.Scan receives this struct by ref, so the scanner can change the caller's copy.
/// </summary>
public struct ExportOptions {
    public bool IsEnabled;
    public double Scale;
    public string Format;
    public bool Compressed;
}

/// <summary>
/// Combines several editor and host contracts; GetLoader's flags default to ItemFlags.None, so
/// GetLoader(2) is the same call as GetLoader(2, ItemFlags.None).
/// </summary>
public interface ILoaderHost : IEditorController, IEditorSession, DocumentHost, System.IDisposable, IEditingHost {
    IPageLoader GetLoader(int index, ItemFlags flags = ItemFlags.None);
}

/// <summary>
/// Being a struct, Count++ applied to a copy, such as one read from a property or list, does not
/// change the stored value.
/// </summary>
public struct CounterBlock {
    public int Count;
}

/// <summary>
/// Each member is a separate bit, so Read | Write | Execute | Delete is 15, and removing a right is
/// perms &amp; ~Permissions2.Write.
/// </summary>
[System.Flags] public enum Permissions2 : int {
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
}

/// <summary>
/// Values run in sequence from None, with F1 to F12 at 16 to 27, so F(n) equals 15 + n; for example
/// F5 is 20.
/// </summary>
public enum KeyId : int {
    None = 0,
    Escape = 1,
    Tab = 2,
    Enter = 3,
    Backspace = 4,
    Space = 5,
    Insert = 6,
    Delete = 7,
    Home = 8,
    End = 9,
    PageUp = 10,
    PageDown = 11,
    Left = 12,
    Up = 13,
    Right = 14,
    Down = 15,
    F1 = 16,
    F2 = 17,
    F3 = 18,
    F4 = 19,
    F5 = 20,
    F6 = 21,
    F7 = 22,
    F8 = 23,
    F9 = 24,
    F10 = 25,
    F11 = 26,
    F12 = 27,
    Shift = 28,
    Control = 29,
    Alt = 30,
    Menu = 32,
    Pause = 32,
    Print = 33,
}

public interface IStateRestorable : IRelatedGroupRequestor {
    EditState RestoredState { get; }
}

/// <summary>
/// Inherits INotifyPropertyChanged, so WPF bindings to NormalVisibility and EditVisibility refresh
/// only when the implementation raises PropertyChanged for those names.
/// </summary>
public interface IModeVisibility : System.ComponentModel.INotifyPropertyChanged {
    System.Windows.Visibility NormalVisibility { get; }
    System.Windows.Visibility EditVisibility { get; }
}

public interface IDocumentWriter : IDocumentComponent, System.IDisposable {
    void Write(IShellHost host, Stage stage);
}

public interface ICountable : IPositionSetter {
    int Count { get; }
}

public interface ITreeNode {
    IDescriptor[] Children { get; }
    bool HasChildren { get; }
    bool IsExpanded { get; }
    int Depth { get; }
    IUnitInfo[] Siblings { get; }
    IUnitInfo Parent { get; }
}

public interface IParserCheck {
    /// <summary>
    /// The nullable result has three outcomes. result == true is false for both false and null, so
    /// callers must check HasValue to tell those two apart.
    /// </summary>
    System.Nullable<bool> TryParse(string text, int position, char character);
}

public enum ConnectionState : int {
    Disconnected = 0,
    Connected = 1,
    GoPrevWord = 0,
    GoNextWord = 1,
}

public enum Severity3 : int {
    Hidden = 0,
    Info = 1,
    Low = 2,
    Medium = 3,
    High = 4,
    Critical = 5,
    Fatal = 6,
    Pressed2 = 1,
    Released = 2,
}

/// <summary>
/// Values jump after Object to 10, 12, 13 and 15, so casting 7, 8, 9, 11 or 14 to ElementKind gives
/// an unnamed value that Enum.IsDefined rejects.
/// </summary>
public enum ElementKind : int {
    Empty = 0,
    Text = 1,
    Number = 2,
    Boolean = 3,
    Date = 4,
    Array = 5,
    Object = 6,
    Null = 10,
    Undefined = 10,
    Binary = 12,
    Guid = 13,
    Unknown = 15,
}

/// <summary>
/// Passed to IExpandable.SetIsExpandedFromGUIThread along with the new expanded state.
/// </summary>
public enum ExpandReason : int {
    Manual = 0,
    Automatic = 1,
}

public interface IAdapterFactory {
    /// <summary>
    /// Adapt is generic per call, so Adapt(converter) infers T1 and T2 from the IConverter3 passed
    /// in, with no explicit type arguments needed.
    /// </summary>
    IEmitter<T1, T2> Adapt<T1, T2>(IConverter3<T1, T2> converter);
}

/// <summary>
/// Stores strings by key; Copy takes source and destination keys and returns a CopyResult rather
/// than void.
/// </summary>
public interface IStringStore {
    IMessageSink Root { get; }
    string Read(string key);
    void Delete(string key);
    void Write(string key, string value);
    bool Exists(string key);
    CopyResult Copy(string source, string destination);
}

public interface IRenderFactory {
    IBinarySerializer Create(StreamLength length);
}

/// <summary>
/// ILineRenderer.Render takes a source of this type and reads its RenderedLines array.
/// </summary>
public interface IRenderedLineSource {
    ITextLine[] RenderedLines { get; }
}

/// <summary>
/// ILayoutPassSession.CreateLineRelatedElement takes and returns elements of this type, and
/// ArrangeOnLayer receives the line view and clip to place it on.
/// </summary>
public interface ILayoutElement {
    Severity LayoutKind { get; }
    IControlsLayer Destination { get; }
    System.Windows.Size Measure(System.Windows.Size availableSize);
    void ArrangeOnLayer(ILineView line, LayerClip clip);
}

public enum Alignment3 : int {
    Start = 0,
    Center = 1,
    End = 2,
    Stretch = 3,
}

public interface IStatusReporter {
    /// <summary>
    /// progress is optional and nullable, so Report(text) sends text with a null progress, and a
    /// caller that has a value passes it as the second argument.
    /// </summary>
    void Report(string text, System.Nullable<double> progress = null);
    bool IsEnabled { get; }
    // CommandExtensions: the status, errors and status logs of a node's tool windows and documents.
    void ReportStatus<T>(INode2 node, T status, string message, Stage2 stage) where T : System.Enum;
    void ReportException(INode2 node, string message, System.Exception exception, Availability availability);
    void LogException(System.Exception exception);
    /// <summary>
    /// T is constrained to System.Enum, so only enum types, or System.Enum itself, are accepted;
    /// the returned tracker is typed by that same T and tied to one node and key.
    /// </summary>
    IEnumSink<T> GetStatusTracker<T>(INode2 node, T key) where T : System.Enum;
}

[System.Flags] public enum ReadOptions : int {
    None = 0,
    Recursive = 1,
    Hidden = 2,
}

public interface IPredicateFilter : IDisplayable {
    bool Matches(OverwriteMode mode);
    void Apply(double value);
}

/// <summary>
/// IQueryRunner.Execute takes this delegate; it receives one text line and a flag, per call.
/// </summary>
public delegate void StatusCallback(string text, bool isError);

public interface IValueHolder2<T1> : IValueOwner, INamedItem {
    T1 Value { get; set; }
}

/// <summary>
/// Complete returns ValueOrMessage wrapping an EditingCallback, which receives a view, an offset
/// and editing parameters when it is invoked.
/// </summary>
public interface IEditorSession2 : System.IDisposable {
    ITokenizer Document { get; }
    IHasIcon Selection { get; }
    IServiceRegistry Services { get; }
    void Insert(IEditorView view, ConfirmEventArgs args);
    void Replace(IEditorView view, IEditRequestor requestor, SpanMapping mapping);
    void Type(IEditorView view, char character);
    ValueOrMessage<EditingCallback> Complete(IEditorView view, ZalmeZa.Editor.Coordinates.SourceCoordinates position, string text, ZalmeZa.Editor.Interfaces.EditingParameters parameters);
}

/// <summary>
/// Each non-None member is a different bit even though the last three are listed out of numeric
/// order, so Shift | Alt is 5 and Command | Option is 48.
/// </summary>
public enum Modifiers : int {
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Super = 64,
    Command = 32,
    Option = 16,
}

public interface IProgressSink {
    void ReportProgress(string text, System.Nullable<double> progress = null);
    bool AbortRequested { get; }
}

/// <summary>
/// Members other than None are distinct bits, so Read | Seek is 5 and can be tested bit by bit.
/// </summary>
public enum Capabilities : int {
    None = 0,
    Read = 1,
    Write = 2,
    Seek = 4,
    Append = 8,
}

public interface IFactoryProvider2 {
    IFactoryProduct Create(IDocumentContext2 context);
}

/// <summary>
/// Value is typed object, so storing a value type in it boxes the value, and reading it back needs
/// a cast or unboxing.
/// </summary>
public struct ScopeEntry {
    public StepKey Key;
    public object Value;
    public ExpressionNode Owner;
    public ITemplateEngine Context;
}

/// <summary>
/// IStreamProcessor, IStreamOpener and IStreamProvider all extend IStreamSource and add an
/// index-based method on top of Load.
/// </summary>
public interface IStreamProcessor : IWritableVolume, IStreamSource {
    void Process(int index, ByteSlice data);
}

public interface IAnchoredDocument : IDisplayNameProvider {
    void Execute(TextRange2 range, string text);
    ZalmeZa.Editor.Coordinates.SourceCoordinates Anchor { get; set; }
}

public interface IPackageBuilder {
    /// <summary>
    /// state defaults to null, so a Build call without it passes null to the implementation.
    /// </summary>
    IFileSink Build(IPackageSource source, ItemSet items, FeatureFlags features, object state = null);
}

/// <summary>
/// IHierarchyView builds on this interface and adds a selected node of its own type parameter.
/// </summary>
public interface ILinearTree {
    System.Collections.Generic.IEnumerable<INamedNode> LinearNodeCollection { get; }
    INamedNode Flatten();
}

public delegate void EditingCallback(IEditorView view, int offset, ZalmeZa.Editor.Interfaces.EditingParameters parameters);

public interface ISyncableView : ILayoutEngine, IPositionMapper {
    void SetActive(bool active);
}

public enum SwitchState : int {
    Off = 0,
    On = 1,
}

public interface IResultFactory {
    DocumentScopeSource Create();
}

public interface ITextSearcher : System.IDisposable {
    ZalmeZa.Editor.Coordinates.SourceCoordinates Position { get; }
    FilterContext Snapshot();
    /// <summary>
    /// found is an out parameter, so the implementation must assign it on every return path, and
    /// the caller receives it alongside the returned WhitespaceInfo.
    /// </summary>
    WhitespaceInfo Find(string text, char delimiter, int start, bool forward, out bool found);
}

public interface ICoordinateMap : IHasSelection {
    ZalmeZa.Editor.Coordinates.SourceCoordinates Translate(int offset);
}

/// <summary>
/// IRenderFactory.Create returns these serializers; being IDisposable, each one can be scoped with
/// a using block.
/// </summary>
public interface IBinarySerializer : System.IDisposable {
    void Initialize(ByteSlice data);
    void Save(System.IO.BinaryWriter writer);
}

public struct RangeSet2 {
    public string[] Names;
    public ProjectFilter First;
    public ProjectFilter Last;
}

public delegate void ResultHandler(TreeNode node);

public interface ILayoutProvider2 {
    /// <summary>
    /// BeginLayoutPass returns an ILayoutPassSession, which is IDisposable, so a caller can scope
    /// one pass with a using block.
    /// </summary>
    ILayoutPassSession BeginLayoutPass(IEditorContext context);
}

/// <summary>
/// Internal, so only code in the same assembly can implement or use it.
/// </summary>
internal interface IProbingRuleProvider {
    MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule Rule { get; }
}

public interface IExecutionContext : System.IDisposable {
    bool IsOpen { get; }
    IProcessLauncher Open(EditMerger merger, OutlineNode[] nodes);
    TypeDescriptor2 Lookup(WrapMode mode);
    void Start();
    void Stop();
}

/// <summary>
/// As with ValueMapper, T1 is the result type and T2 and T3 are the two arguments.
/// </summary>
public delegate T1 Combiner<T1, T2, T3>(T2 first, T3 second);

/// <summary>
/// IDocumentRegistry.OpenFolder returns this type; router defaults to null when omitted.
/// </summary>
public interface IDocumentOpener : INode2 {
    IDocumentManager Open(string path, ICommandRouter router = null);
}

public interface IChangeTracker2 : ITrackable, IDocumentComponent, System.IDisposable {
    ISession2 Commit2();
    bool HasChanges();
    bool Accept(IShellHost host);
}

/// <summary>
/// Distinct bits, so Visible | Enabled | Focusable is 7, and flags &amp; LayoutFlags.Hidden tests a
/// single bit.
/// </summary>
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

/// <summary>
/// Marked as flags with only Strict defined; IProjectSession.Connect takes a LoadMode.
/// </summary>
[System.Flags] public enum LoadMode : int {
    None = 0,
    Strict = 1,
}

/// <summary>
/// Parent has the same type, so a caller can walk from any node upward; GetItems takes a recursive
/// switch.
/// </summary>
public interface IProjectNode {
    NodeSettings Settings { get; set; }
    string Key { get; }
    TokenCategory Source { get; }
    ItemFlags Kind { get; }
    System.Collections.Generic.IEnumerable<ILineItem> GetItems(bool recursive);
    IProjectNode Parent { get; }
    EditPosition Lookup(int index, ClickKind kind);
}

public interface IProjectDocument {
    string Name { get; }
    ZalmeZa.Documents.DocumentPath Path { get; }
    GardaTec.Terminal.ProjectLevelSmartTerminalContext Context { get; }
    event EventCallback<IProjectDocument, TerminalContextEventArgs> StateChanged;
    void Open();
    void Close();
    void Apply(Answer answer);
}

public interface IDocumentGroup : IHasPosition {
    ZalmeZa.Documents.DocumentPath[] Paths { get; }
}

public enum SearchScope : int {
    All = 0,
    Project = 1,
    Selection = 2,
}

public interface ILineIndex : IDisplayNameProvider, ILineLookup, ICoordinateMapper {
    int LineCount { get; }
    int GetLineLength(int line);
    LineRange2 GetTokenAt(ZalmeZa.Editor.Coordinates.SourceCoordinates position);
}

internal enum ViewState : int {
    Hidden = 0,
    Shown = 1,
}

public interface IBudProvider {
    IObserverRegistry<T1, T2> Create<T1, T2>();
}

public interface IKeyResolver {
    string Key { get; }
    IWorkItem Resolve(string name);
}

public interface IScopeProvider : IActivatable2 {
    /// <summary>
    /// immediate defaults to false; the returned IDisposable lets the caller end the scope with
    /// Dispose or a using block.
    /// </summary>
    System.IDisposable BeginScope(System.Action action, bool immediate = false);
}

/// <summary>
/// Extends IExpandable, so each tree view node also exposes GetChildren, IsExpanded and the
/// GUI-thread expansion setter.
/// </summary>
public interface ITreeViewNode : IExpandable {
    string PersistentID { get; }
    bool IsDefaultExpanded { get; }
    event EventCallback<ITreeViewNode, System.EventArgs> NodeExpandedChangedByUser;
    ITreeViewNode Parent2 { get; }
}

public interface IStepProvider {
    IDialogHost Create(SourceInfo.Entry entry, BspConfig config);
    void Apply(SourceInfo.Entry entry, StepKey key);
}

public interface IDualSink<T1, T2> {
    void OnFirst(T1 value);
    void OnSecond(T2 value);
}

public interface IStartable {
    void Start();
}

public interface IPoolProvider {
    /// <summary>
    /// The class and new() constraints require a reference type with a public parameterless
    /// constructor, which lets an implementation create instances with new T1(); IPool itself
    /// requires only class.
    /// </summary>
    IPool<T1> Rent<T1>() where T1 : class, new();
}

public interface ICompletionHost {
    void ShowCompletionPopup(SourceLocation3 location);
}

public interface IStreamSource {
    bool CanRead { get; }
    bool CanWrite { get; }
    void Load(System.IO.Stream stream);
}

public enum ConnectionStatus : int {
    Offline = 0,
    Connecting = 1,
    Online = 2,
}

/// <summary>
/// Connect takes five arguments, including a LoadMode and an IErrorSink. Lock returns an
/// IDisposable, and IRuntimeSession extends this contract with initialisation and a trace warning
/// event.
/// </summary>
public interface IProjectSession : System.IDisposable {
    Extent Config { get; }
    ViewOptions Logger { get; }
    IItemProvider Context { get; }
    IActivatable3 Connect(AddressKey address, LoadMode mode, IColorTimings timings, IErrorSink errorSink, string arguments);
    void Apply(IBlockStore store, IStatusReporter reporter);
    void Disconnect();
    string Describe(Toggle toggle);
    LineCollection Snapshot();
    DefaultSettings2 Flush();
    long Timeout { get; }
    event System.EventHandler<ErrorEventArgs> StatusChanged;
    IKeyBlob Lookup(string name);
    System.IDisposable Lock();
}

public interface ITextFilterView : INamedNode, IExpandable {
    FilterMatch ApplyTextFilter(string filter);
}

public interface ISnapshotSource2 : System.IDisposable {
    IDocumentInfo Header { get; }
    DwarfIndexCache Body { get; }
    ElfContext Footer { get; }
    System.DateTime Timestamp { get; }
}

public interface IExpressionParser2 {
    /// <summary>
    /// locations and error are ref, so they carry values in and out; token and position are out, so
    /// the implementation must set both before it returns.
    /// </summary>
    ClipboardFormats Parse(string text, ref RelatedLocations locations, IPathResolver3 resolver, ref string error, out LexicalToken token, out int position);
    BuildMessage Compile(bool optimize);
}

public interface IHelpTopic {
    string Summary { get; }
    LineSpan[] Hyperlinks { get; }
}

public interface IOutlineSource {
    ToolKind Root { get; }
    ITextInfo[] Items { get; }
    string Title { get; }
}

/// <summary>
/// Codes are grouped in bands of 1000, with sub-codes 10 above their band's base. NetworkTimeout
/// 2010 sits under Network 2000 and IoPermission 3010 under Io 3000, so code / 1000 gives the band:
/// 2010 / 1000 = 2.
/// </summary>
public enum ErrorCode2 : int {
    None = 0,
    General = 1000,
    Network = 2000,
    NetworkTimeout = 2010,
    Io = 3000,
    IoPermission = 3010,
    Internal = 4000,
}

public interface IStreamPair : System.IDisposable {
    CommandStartInfo Info { get; }
    System.IO.Stream Input { get; }
    System.IO.Stream Output { get; }
    void Write(ViewSize size);
    /// <summary>
    /// Returns a nullable int, so a read within the timeout and a read that yields no value are
    /// told apart by HasValue.
    /// </summary>
    System.Nullable<int> Read(int timeout);
}

public interface IDirtyTracker : IMatcher {
    ObjectPair State { get; }
    event System.EventHandler Changed;
    bool IsDirty();
    void Reset();
    /// <summary>
    /// Validate returns bool?, giving the caller true, false or null to handle.
    /// </summary>
    System.Nullable<bool> Validate(ConfirmationProvider provider);
}

public interface IHostedElement : INamed {
    RootedPath Host { get; }
}

public enum TokenKind2 : int {
    None = 0,
    Identifier = 1,
    Keyword = 2,
    Number = 3,
    String = 4,
    Comment = 5,
    Operator = 6,
    Punctuation = 7,
    Type = 8,
    Method = 9,
    Variable = 10,
    Constant = 11,
    Preprocessor = 12,
    Selection = 13,
    Match2 = 14,
}

public interface IOptionItem {
    string Label { get; }
    System.Enum Value { get; }
}

public interface IEditorContext {
    EditRange SelectionRange { get; }
    int AutoScrollDelta { get; }
    Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorTheme Theme { get; }
    ILayoutEngine View { get; }
    System.Windows.Media.Brush TryGetBrushForTokenType(IEditorHost2 tokenType);
}

[System.Flags] public enum RenderOptions4 : int {
    None = 0,
    Highlight = 2,
}

public interface ILayoutInvalidator {
    void InvalidateEditorLayout();
}

[System.Flags] public enum ParseOptions : int {
    None = 0,
    IgnoreCase = 1,
    Multiline = 2,
}

/// <summary>
/// The Enum constraint lets GetBrush accept values of any single enum type while staying strongly
/// typed to it.
/// </summary>
public interface IEnumBrushMap<T1> where T1 : System.Enum {
    System.Windows.Media.Brush GetBrush(T1 value);
}

public interface ITemplateSource {
    IIdentity[] GetItems();
    string Name { get; }
}

public interface IStreamOpener : IStreamSource {
    /// <summary>
    /// Combines the IStreamSource members with an index-based Open that reads from an IByteSource2.
    /// </summary>
    ByteSlice Open(int index, IByteSource2 source);
}

public enum AccessMode : int {
    None = 0,
    Read = 1,
    Write = 2,
}

public interface IFileTimestamps {
    System.DateTime GetModified(ZalmeZa.Documents.DocumentPath path);
}

public interface ILineEditListener : IEditRequestor {
    Overrides OnLinesEdited(EditTranslation translation);
}

public enum VisibilityState : int {
    Collapsed = 0,
    Expanded = 1,
}

public interface IServiceHost {
    void Start();
    void Stop();
}

public interface IPositionMapper {
    ZalmeZa.Editor.Coordinates.SourceCoordinates ToSource(EditPosition position);
    EditPosition ToPosition(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates);
}

public interface IErrorSink {
    void Receive(ByteSegment[] segments);
    void Fail(System.Exception exception);
}

public interface IEventSink {
    void Handle(IResourceLock resourceLock);
    void Log(string text, Direction2 direction);
    void Notify(System.Nullable<int> code);
}

public interface INavigator {
    bool CanGoBack { get; }
    bool CanGoForward { get; }
    void GoHome();
}

public enum Phase2 : int {
    Idle = 0,
    Active = 1,
    Done = 2,
}

public interface IScopeHandle {
    System.IDisposable Enter();
}

public interface IRuntimeSession : IProjectSession, System.IDisposable {
    void Initialize(ComponentBase component);
    event System.Action<BSPEngine.Tracing.LowLevelTraceWarning> TraceWarning;
}

public interface IResettable : IResetTarget, INamedItem {
    void Reset();
}

public enum BuildStage : int {
    Pending = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
}

public interface IProjectCatalog : System.IDisposable {
    IFileWatcher Load();
    ZalmeZa.Documents.DocumentPath[] FindDocuments(FileKey key);
    IDocumentGroup[] SearchDocuments(string text, int maxResults = int.MaxValue);
    /// <summary>
    /// maxResults defaults to int.MaxValue on the search methods, so omitting it sets no practical
    /// limit.
    /// </summary>
    IHasPosition[] FindChildren(IHasPosition parent, int maxResults = int.MaxValue);
    IHasPosition[] FindByName(string name, int maxResults = int.MaxValue);
    FileValidationSummary[] GetAll();
}

public interface IGuiTask : System.IDisposable {
    bool NeedsGUIThreadCompletion { get; }
    void CompleteFromGUIThread();
    void Run(IKeyReceiver receiver);
}

public interface IPathResolver2 {
    string Root { get; }
    string Resolve(FileKey key, ExtraFlags flags);
}

public interface ILayoutPassSession : System.IDisposable {
    ILayoutElement CreateLineRelatedElement(ILineView line, ILayoutElement element);
    ReadyState Pass { get; }
}

public struct TextHolder {
    public string Text;
}

public interface IValueSource<T1> {
    T1 Value { get; }
}

public interface IScanner {
    int Count { get; }
    /// <summary>
    /// Both parameters are ref: the scanner can replace the caller's string and change fields of
    /// the caller's ExportOptions.
    /// </summary>
    void Scan(ref string text, ref ExportOptions options);
}

public struct ItemBag {
    public ObjectCoverage[] Items;
}

public delegate void DataHandler<T1, T2>(T1 first, T2 second);

public interface IWidgetFactory {
    System.Windows.UIElement Create(IHighlightable item);
}

public interface IFilter {
    bool Accepts(string text);
}

public enum FileChangeKind : int {
    None = 0,
    Created = 1,
    Modified = 2,
    Deleted = 3,
    Renamed = 4,
    Moved = 5,
    Unknown = 6,
}

public interface IMessageReceiver {
    void Receive(string message);
}

internal interface IScaleConverter {
    /// <summary>
    /// The two conversions go opposite ways between int and double. The int side cannot hold
    /// fractions, so any rounding falls in ToUnscaled, and a round trip matches only if the
    /// implementation makes it so.
    /// </summary>
    double ToScaled(int value);
    int ToUnscaled(double value);
    int Precision { get; }
}

/// <summary>
/// IExpandable.GetChildren defaults its state to Default, which is 1, not the enum's zero value,
/// Collapsed.
/// </summary>
public enum ExpandState : int {
    Collapsed = 0,
    Default = 1,
}

/// <summary>
/// Levels rise from Off (0) to All (7). A filter written as level &lt;= configured with Warn (3)
/// configured would admit Fatal, Error and Warn.
/// </summary>
public enum LogLevel3 : int {
    Off = 0,
    Fatal = 1,
    Error = 2,
    Warn = 3,
    Info = 4,
    Debug = 5,
    Trace = 6,
    All = 7,
}

public interface IPrinter {
    void Print(string text);
}

public interface IRecordHandler {
    void Add(IScriptSession session, Direction2 direction, string text);
    void Remove(IScriptSession session, System.Nullable<int> code);
}

public interface ISessionHost : System.IDisposable {
    bool IsReady { get; }
    IProjectCatalog GetCatalog();
    void Close();
}

public interface IDocumentManager : IDocumentRegistry, INode2 {
    void Attach(DocumentHost host);
    void Detach(DocumentHost host);
}

public interface INamed3 : ILogSink2 {
    string Identifier { get; }
}

public interface IExpandable {
    /// <summary>
    /// state defaults to ExpandState.Default, so GetChildren() and GetChildren(ExpandState.Default)
    /// are the same call.
    /// </summary>
    NodeInfo GetChildren(ExpandState state = ExpandState.Default);
    bool IsExpanded { get; }
    void SetIsExpandedFromGUIThread(bool expanded, ExpandReason reason);
    IHasState Owner { get; }
}

public delegate bool MatchCallback(object item, string text);

/// <summary>
/// ILayoutPassSession.Pass reports one of these values.
/// </summary>
public enum ReadyState : int {
    Pending = 0,
    Ready = 1,
    LineStatus = 2,
}

public interface IPool<T1> : IEnumerator2<T1> where T1 : class {
    /// <summary>
    /// Default interface member returning Current, which comes from the inherited IEnumerator2
    /// contract, so CachedResult mirrors Current unless an implementation replaces it.
    /// </summary>
    T1 CachedResult => Current;
    T1 Acquire();
    void Release();
    void Clear();
}

public interface IHierarchyView<T1> : ILinearTree {
    T1 SelectedNode { get; set; }
}

public interface IEnumSetter {
    /// <summary>
    /// T1 appears in no parameter, so the compiler cannot infer it; callers must write the type
    /// argument explicitly, as in Set&lt;SomeEnum&gt;("name").
    /// </summary>
    void Set<T1>(string name, SearchFlags2 flags = SearchFlags2.First) where T1 : System.Enum;
}

public interface IDockBinder : IDockPanel {
    void Bind(TooltipRequestEventArgs args, IProjectNode node);
}

public interface ILineRenderer {
    void Render(IRenderedLineSource source);
}

public interface IAnnotationNotifier : ZalmeZa.Editor.Interfaces.IClickableCodeAnnotationLink {
    event System.EventHandler<SelectionChangedEventArgs3> Activated;
}

public interface IDrawVisitor {
    /// <summary>
    /// location is passed by ref, so the visitor can replace the caller's IFileLocation reference
    /// as well as read it.
    /// </summary>
    void Visit(ref IFileLocation location, IDescriptor descriptor, RenderOptions4 options);
}

public enum ActivationState : int {
    Inactive = 0,
    Active = 1,
}

[System.Flags] public enum ImportFlags : int {
    None = 0,
    Sealed = 1,
    Partial = 2,
}

public interface IProjectOpener : IProjectComponent, IRegistry {
    IProjectSession Open(Extent extent);
    ICounter Create(IColumnInfo2 column);
}

public interface IAccessPolicy {
    bool IsAllowed(ConfirmationProvider provider);
}

public interface IResourceLock : System.IDisposable {
    void Acquire(string owner);
    bool TryRelease();
    bool IsLocked { get; }
    bool IsReleased { get; }
}

public interface IOptionSet {
    IOptionItem[] Items { get; }
    int SelectedIndex { get; set; }
    string Title { get; }
    event System.EventHandler SelectionChanged;
}

public interface IPlugin2 {
    void Shutdown();
}

public interface IMessageService {
    /// <summary>
    /// Confirm defaults to MessageBoxIcon.Question and Warn to MessageBoxIcon.Asterisk from Windows
    /// Forms, and Ask returns a Windows Forms DialogResult.
    /// </summary>
    bool Confirm(string message, System.Windows.Forms.MessageBoxIcon icon = System.Windows.Forms.MessageBoxIcon.Question);
    void Warn(string message, System.Windows.Forms.MessageBoxIcon icon = System.Windows.Forms.MessageBoxIcon.Asterisk);
    System.Windows.Forms.DialogResult Ask(string message);
    void Notify(string message);
}

public interface IDataHost<T1> {
    System.Windows.Controls.Control Surface { get; }
    ILabelled<T1> CreateView();
}

public interface IProcessLauncher {
    TextDiff Process { get; }
    void Attach(StateBase state);
    void Detach();
    event ChangeHandler Exited;
}

/// <summary>
/// Setters accept only the declared widths: ushort holds 0 to 65535 and uint 0 to 4294967295.
/// Assigning a wider value needs an explicit cast that keeps the low bits, so (ushort)0x12345 is
/// 0x2345. Running and Overflow are read-only.
/// </summary>
[DualTypeAttribute(typeof(NativeHeader), typeof(Elf64Header))] public interface IRegisterBank {
    ushort Control { get; set; }
    ushort Flags { get; set; }
    uint Timer { get; set; }
    ulong Capture { get; set; }
    ulong Compare { get; set; }
    ulong Reload { get; set; }
    uint Prescaler { get; set; }
    ushort Mode { get; set; }
    ushort Period { get; set; }
    ushort Duty { get; set; }
    ushort Deadtime { get; set; }
    ushort Interrupt { get; set; }
    ushort Enable { get; set; }
    bool Running { get; }
    bool Overflow { get; }
}

public interface IServiceRegistry {
    IConverter<Contracts.IEditorContext> Find(Contracts.IContextSource source);
    SemanticContracts.IDefinitionResult Get(SemanticContracts.DefinitionRequest request);
    IConverter<FilterableItems> Lookup(ReferenceModel.ReferenceRequest request);
    IConverter<ITokenSizer> Query(RuleHolder.IRuleSource source);
}

[System.Flags] public enum Availability : int {
    None = 0,
    Enabled = 1,
}

public enum DeviceState : int {
    Unknown = 0,
    Connected = 1,
    Ready = 2,
    Busy = 3,
    Error = 4,
    Sleeping = 5,
    Off = 6,
}

public enum SortOrder2 : int {
    None = 0,
    Ascending = 1,
    Descending = 2,
}

public interface IBitOperator {
    /// <summary>
    /// addressSize is a byte, so its values range from 0 to 255.
    /// </summary>
    ulong ReadAddress(ulong index, byte addressSize);
}

public enum Direction2 : int {
    Forward = 0,
    Backward = 1,
}

public interface IBatchWriter {
    /// <summary>
    /// Each element of the sequence is one batch given as an array; an IEnumerable may be lazy, so
    /// its elements are produced only as the implementation enumerates them.
    /// </summary>
    void Write(System.Collections.Generic.IEnumerable<TextRange2[]> batches);
}

/// <summary>
/// Internal; it enumerates ViewLine items and raises Added and Removed with separate event argument
/// types.
/// </summary>
internal interface IItemStream : IIndexedCollection, System.Collections.Generic.IEnumerable<AugmentedDocumentView.ViewLine>, System.Collections.IEnumerable {
    event System.EventHandler<SelectionChangedEventArgs2> Added;
    event System.EventHandler<SegmentChangedEventArgs> Removed;
}

public interface IProgressSource : ICompletionProvider {
    event System.EventHandler<SelectionUpdatedEventArgs> Updated;
}

public enum BuildKind : int {
    None = 0,
    Debug = 1,
    Release = 2,
    Profile = 3,
}

public interface IHandleProvider {
    SourceRef Resolve(IEditorBuffer buffer);
}

/// <summary>
/// Unlike ValueMapper, all five type parameters are argument types and nothing is returned.
/// </summary>
public delegate void Forwarder<T1, T2, T3, T4, T5>(T1 first, T2 second, T3 third, T4 fourth, T5 fifth);

/// <summary>
/// A wrapper around a string Id, passed to IDiagnosticSource.Build; in default(RequestKey) Id is
/// null.
/// </summary>
public struct RequestKey {
    public string Id;
}

public interface IReadOnlyView : IEditRequestor {
    bool IsReadOnly { get; }
}

public interface IQueryProvider {
    System.Collections.Generic.IEnumerable<AddressRange> Query(DebugSymbolFile.CompileUnitInfo unit, long address);
}

public interface IPropertySetter<T1> : ILocalizedText {
    T1 Target { set; }
    void Assign(string value);
}

public interface IItemCollectionSource {
    System.Collections.ObjectModel.ObservableCollection<IBuildableItem> Items { get; }
    IBuildableItem Create();
}

public interface ICommandHost : IScopeProvider, IActivatable2 {
    DispatchContext Commands { get; }
    void Execute(StatusReport report);
}

public interface IScriptSession : System.IDisposable {
    bool Poll();
    void Write(string text);
    void Flush();
    bool IsAlive { get; }
}

/// <summary>
/// Scan is numbered 6, after Finish, so ordering stages by value puts Scan last.
/// </summary>
public enum ProgressStage : int {
    Start = 0,
    Prepare = 1,
    Erase = 2,
    Write = 3,
    Verify = 4,
    Finish = 5,
    Scan = 6,
}

public enum OverwriteMode : int {
    Never = 0,
    Always = 1,
}

/// <summary>
/// Gathers the editor view, anchored document, line index, coordinate mapping and undo contracts
/// into one surface and adds caret, scroll and hover events.
/// </summary>
public interface IEditorSurface2 : IEditorView, IAnchoredDocument, IDisplayNameProvider, ILineIndex, ILineLookup, ICoordinateMapper, IUndoable, ISourceLocator {
    event System.Action<ZalmeZa.Editor.Coordinates.SourceCoordinates> CaretMoved;
    event System.EventHandler<ModeEventArgs> Scrolled;
    event System.EventHandler<FlagEventArgs> Hovered;
    PriorityLevel Document { get; }
}

public interface IEditingSession : System.IDisposable {
    /// <summary>
    /// Two Register overloads: one ties an item to an int line and the other to an IPageLoader; the
    /// compiler picks between them by the first argument's type.
    /// </summary>
    void Register(int line, ILineItem item);
    void Register(IPageLoader loader, ILineItem item);
    void Track(System.IDisposable resource);
    void Bind(IEditorController controller, ZalmeZa.Editor.Coordinates.SourceCoordinates position, IVisualLine line);
    void Subscribe(ILayoutProvider provider);
    /// <summary>
    /// enabled defaults to true, so Scope() and Scope(true) are the same call.
    /// </summary>
    System.IDisposable Scope(bool enabled = true);
    void Dispatch(PathOptions options);
    ILoaderHost GetHost();
    void Move(int from, int to);
}

public interface IStreamProvider : IWritableVolume, IStreamSource {
    /// <summary>
    /// length defaults to -1L, so OpenRead(3) is the same call as OpenRead(3, -1L).
    /// </summary>
    System.IO.Stream OpenRead(int index, long length = -1L);
}

/// <summary>
/// Custom is 100, leaving 7 to 99 unnamed, so the built-in levels stay numerically below it.
/// </summary>
public enum ErrorLevel : int {
    Success = 0,
    Info = 1,
    Notice = 2,
    Warning = 3,
    Error = 4,
    Fatal = 5,
    Abort = 6,
    Custom = 100,
}

public interface IComponentHost {
    IMessageSender GetSender(CommandContext context);
    ICommandHandler Context { get; }
    ILoggerScope Settings { get; }
    IStartable CreateStarter();
    IStatusReporter StatusReporter { get; }
}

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

public enum ReportKind : int {
    None = 0,
    Summary = 1,
    Detailed = 2,
    Full = 3,
}

public interface IBackgroundRunner {
    IHelpTopic RunFromBackgroundThread(ICommandHost host);
}

public interface ILineLookup {
    int GetLineNumber(ZalmeZa.Editor.Coordinates.SourceCoordinates position);
}

[System.Flags] public enum WatchOptions : int {
    None = 0,
    IncludeSubdirs = 1,
    Recursive = 2,
}

public interface IKeyHandlingTool : IToolWindow, DocumentHost, System.IDisposable {
    /// <summary>
    /// Returns a bool for each KeyChord; IKeyHandlingTool inherits all IToolWindow members.
    /// </summary>
    bool PreviewKeyPress(KeyChord chord);
}

public interface IEntryProvider {
    System.Collections.Generic.IEnumerable<IPairHolder> GetEntries();
}

public delegate void PairHandler<T1, T2>(T1 first, T2 second);

public interface IIndexed : ISyntaxTree {
    int Index { get; }
}

public interface ITokenSizer {
    CompletionServices Measure(ILineIndex index, ZalmeZa.Editor.Coordinates.SourceCoordinates position);
}

public interface IBufferStream : System.IDisposable {
    /// <summary>
    /// Shaped like System.IO.Stream's Read and Write. Under that convention offset + count stays
    /// within buffer.Length, so a 16-byte buffer at offset 4 allows count up to 12.
    /// </summary>
    int Read(byte[] buffer, int offset, int count);
    int Write(byte[] buffer, int offset, int count);
}

public interface IDocumentRegistry : INode2 {
    DocumentHost Root { get; }
    Dravidor.ObjectSystem.KeyboardShortcutTable KeyboardShortcuts { get; }
    /// <summary>
    /// IDocumentManager itself extends IDocumentRegistry, so a manager returned here can open
    /// further documents and folders; router defaults to null.
    /// </summary>
    IDocumentManager OpenDocument(string path, ICommandRouter router = null);
    IDocumentOpener OpenFolder(string path, ICommandRouter router = null);
}

public interface IStringParser {
    int Length { get; }
    /// <summary>
    /// holder is a ref struct argument, so the parser can replace the caller's TextHolder and its
    /// Text field.
    /// </summary>
    ICommandParser Parse(string text, ref TextHolder holder);
}

public enum CompressionLevel : int {
    None = 0,
    Fastest = 1,
    Fast = 2,
    Normal = 3,
    Maximum = 4,
}

public interface IOptionalValue {
    System.Nullable<int> Value { get; }
}

public interface IHighlightable {
    bool IsHighlighted { get; set; }
    event System.EventHandler Changed;
}

public interface IAccessHolder {
    IAccessPolicy Policy { get; }
}

[System.Flags] public enum ExportFlags : int {
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
}

public interface IDropDownHost {
    bool IsEditable { get; }
}

public interface INotifyingItem : IDialogHost {
    event System.EventHandler Changed;
}

public interface IVisitorTarget : IDataContext {
    void Accept(ProjectItem item);
}

public interface ITextBuffer {
    int LineCount { get; }
    void ReplaceLineSubstring(ZalmeZa.Editor.Coordinates.SourceCoordinates position, int length, string text);
    void RemoveLines(int firstLine, int count);
    void InsertText(ZalmeZa.Editor.Coordinates.SourceCoordinates position, string text);
    void ResetContent();
    string GetLine(int line);
    void AppendLine(string text);
    void Activate();
}
