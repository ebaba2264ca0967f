/*
 * Declares only contracts and data shapes (interfaces, enums, field-only structs and delegates)
 * with no method bodies, so all behavior lives in implementing classes. Several declarations form
 * chains: IEditorController extends IEditorSession, whose Model is an ILayoutEngine whose Layout
 * is an IProgressTracker. IConnector returns an IBlockStore, which ISink also extends, and
 * ISession2.Open yields an ISnapshotSource. ISchemaProvider and ISyntaxTree refer to each other,
 * as do IPresenterHost and IPanelState. Nothing here holds state or enforces a call order; the
 * enums fix the numeric values that casts and bitwise tests depend on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

/// <summary>
/// Internal, so it can be implemented and consumed only inside this assembly. Its four settable int
/// properties let callers write values back into the host rather than only read them.
/// </summary>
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

/// <summary>
/// Inherits IDocumentSession, so an implementer must satisfy both contracts. ApplyChanges receives
/// the ITemplateEngine from the caller on each call instead of holding one as a property.
/// </summary>
public interface IContentSource : IDocumentSession
{
    string ContentKey { get; }
    void ApplyChanges(ITemplateEngine engine);
}

public interface IValidatable : IParserCheck
{
    bool Validate(EditorAction action);
}

public interface IByteSource
{
    byte[] LoadBytes(string name);
}

public interface IHistoryProvider
{
    IEnumerable<IEditorDocument> Entries { get; }
}

public interface IToolProvider
{
    DocumentInfo[] Tools { get; }
}

/// <summary>
/// Subscribe and Watch each return an IDisposable, so the caller receives an object it is
/// responsible for disposing. Open, Resolve and GetHandler return other contracts from this file,
/// LazyOutlineSource, IDocumentService and ILinkHandler.
/// </summary>
public interface IDocumentContext3
{
    ZalmeZa.Documents.DocumentPath Path { get; }
    CaretOutlineController Session { get; }
    IDisposable Subscribe(TextRange2 range, TokenKind2 kind);
    ILinkHandler GetHandler(OutlineNode node);
    LazyOutlineSource Open(bool force);
    IDisposable Watch(IWatchTarget target);
    IDocumentService Resolve(OutlineNode node);
}

/// <summary>
/// Default is 0, so it is both default(ClickKind) and the value IEditorSession.GetTokenAt uses when
/// its kind argument is omitted.
/// </summary>
public enum ClickKind : int
{
    Default = 0,
    Alternate = 1,
}

public interface IConnection : IDisposable
{
    string Name { get; }
}

/// <summary>
/// A mutable struct of public fields that is copied by value on assignment and when passed.
/// default(PackedHeader) zeroes every field, so IsValid starts false. Delta is the only signed
/// field, holding -128 to 127, while the other byte fields hold 0 to 255.
/// </summary>
public struct PackedHeader
{
    public ulong Timestamp;
    public ushort Version;
    public uint Length;
    public byte Flags;
    public byte Reserved;
    public byte Kind;
    public sbyte Delta;
    public byte Mode;
    public byte Priority;
    public bool IsValid;
    public byte Level;
    public byte Count;
}

public interface IValueHolder
{
    object GetValue();
}

public interface IStyledItem : ISyntaxTree
{
    IValueInspector Style { get; }
}

[Flags]
public enum AccessFlags : int
{
    None = 0,
    Read = 1,
    Write = 2,
    /// <summary>
    /// ReadWrite equals Read | Write (1 | 2 = 3), so (flags &amp; AccessFlags.ReadWrite) ==
    /// AccessFlags.ReadWrite is true only when both bits are set.
    /// </summary>
    ReadWrite = 3,
}

/// <summary>
/// Both Write overloads return an int, and the interface extends IDisposable, so whoever obtains
/// the resource must dispose it.
/// </summary>
public interface IWriterResource : IDisposable
{
    int Write(string text);
    int Write(string text, int value);
}

public interface ILogSink2
{
    IPathFormatter Source { get; }
    SourceInfo.Endpoint Target { get; }
    /// <summary>
    /// The optional state argument defaults to null. C# compiles optional defaults into each call
    /// site, so changing the default here needs callers to be recompiled.
    /// </summary>
    void Report(object sender, MatchCallback callback, object state = null);
    void LogError(Exception exception);
    IMessageService Events { get; }
    ItemKey[] GetChildren();
    void Append(object item);
    SinkState State { get; }
}

public interface IKeyFormatter
{
    /// <summary>
    /// The three modifier flags are independent booleans, so each of the eight combinations of
    /// control, shift and alt can be passed for one key.
    /// </summary>
    string Format(Dravidor.ObjectSystem.Keyboard.PortableKeyCode key, bool control, bool shift, bool alt);
}

/// <summary>
/// All three members use int?, so an implementation can report "no value" as null, apart from an
/// explicit 0.
/// </summary>
public interface ITimeoutSettings : IDescriptor
{
    int? Timeout { get; }
    int? ReadTimeout();
    int? WriteTimeout();
}

public interface IHostSettingsFactory
{
    IRemoteHost Create(ZalmeZa.Commands.RemoteHostSettings settings);
}

public enum ToggleState2 : int
{
    Off = 0,
    On = 1,
}

public interface IDisplayable
{
    object PresentableControl { get; }
    /// <summary>
    /// TypedEventHandler is parameterized with IDisplayable, so handlers receive a sender typed as
    /// this interface.
    /// </summary>
    event TypedEventHandler<IDisplayable> RequestingClose;
    void OnIsDisplayedChanged(bool isDisplayed);
}

[Flags]
public enum ViewFlags2 : int
{
    None = 0,
    First = 1,
    Second = 2,
    Third = 4,
    /// <summary>
    /// All is 7, the union First | Second | Third (1 | 2 | 4). Testing (flags &amp; ViewFlags2.All)
    /// == ViewFlags2.All requires all three bits.
    /// </summary>
    All = 7,
}

/// <summary>
/// Each member is its own bit, so values combine freely; Alpha | Gamma is 5, which a [Flags] enum
/// prints as "Alpha, Gamma".
/// </summary>
[Flags]
public enum LayerFlags : int
{
    None = 0,
    Alpha = 1,
    Beta = 2,
    Gamma = 4,
}

public interface IRegexMatch
{
    bool Success { get; }
    MeldeTia.BasicRegexGroup[] Groups { get; }
}

public interface ISegmentList : ILineItem
{
    IPageLoader[] Segments { get; }
}

public interface ILabelledItem
{
    string Label { get; }
    bool IsSelected { get; }
    bool IsReadOnly { get; }
}

/// <summary>
/// DocumentHost appears in an interface's base list, which C# allows only for interfaces, so
/// DocumentHost is itself an interface. Completed passes the work item itself through
/// TypedEventHandler&lt;IWorkItem&gt;.
/// </summary>
public interface IWorkItem : DocumentHost, IDisposable
{
    bool IsRunning { get; }
    string Title { get; }
    event TypedEventHandler<IWorkItem> Completed;
    void Start();
    void Execute(PriorityLevel priority);
    object Tag { get; }
}

public interface INode2
{
    IComponentHost Data { get; }
    INode2 Parent { get; }
    PathSegment2 Children { get; }
    ICommandRouter Layout { get; }
}

/// <summary>
/// The values jump from 4 to 8, so casting 5, 6 or 7 gives an IndexLevel with no name, and
/// Enum.IsDefined returns false for them.
/// </summary>
public enum IndexLevel : int
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Eight = 8,
    Nine = 9,
}

/// <summary>
/// Combines three base contracts with editor members. Changed carries FlagsEventArgs, and
/// CaretPosition and SelectionPositions are read-write, so callers can move the caret and selection
/// through the interface.
/// </summary>
public interface IEditorSession : DocumentHost, IDisposable, IEditingHost
{
    IEditorHost Document { get; }
    ICaretTracker Caret { get; }
    IEditorBehavior Language { get; }
    event EventHandler<FlagsEventArgs> Changed;
    EditPosition CaretPosition { get; set; }
    EditRange SelectionPositions { get; set; }
    ILayoutEngine Model { get; }
    int LineCount { get; }
    IEnumSink<FontStyle2> Logger { get; }
    void SetReadOnly(bool readOnly);
    /// <summary>
    /// kind defaults to ClickKind.Default (0). That default is compiled into every caller that
    /// omits the argument.
    /// </summary>
    LexToken GetTokenAt(ZalmeZa.Editor.Coordinates.SourceCoordinates position, ClickKind kind = ClickKind.Default);
    Padding GetIndentationStats();
    void ConvertWhitespace(Weekday kind, int tabSize);
}

public interface IToggleable : IVisualLine
{
    bool IsEmpty { get; set; }
}

/// <summary>
/// TryEnter reports success as a bool, taking a timeout count. Being IDisposable, the scope object
/// is the thing a caller disposes when done.
/// </summary>
public interface IScope2 : IDisposable
{
    bool TryEnter(int timeout);
}

public enum ToggleMode2 : int
{
    Disabled = 0,
    Enabled = 1,
}

/// <summary>
/// Inherits both the generic and non-generic IEnumerable, so an implementer must provide both
/// GetEnumerator methods. Count and the int indexer add random access on top of enumeration.
/// </summary>
internal interface IIndexedCollection : IEnumerable<AugmentedDocumentView.ViewLine>, System.Collections.IEnumerable
{
    int Count { get; }
    AugmentedDocumentView.ViewLine this[int index] { get; }
}

public interface IPairHolder
{
    ITokenRange First { get; }
    ITokenRange Second { get; set; }
    IHasEnabled Owner { get; }
}

public interface IEditorBuffer : ICoordinateMapper
{
    ZalmeZa.Editor.Coordinates.SourceCoordinates Cursor { get; }
    ReportKind Lines { get; }
    IZoomable Metrics { get; }
    GridPoint FindToken(ZalmeZa.Editor.Coordinates.SourceCoordinates position);
    string GetText();
}

[Flags]
public enum NodeFlags : int
{
    None = 0,
    Primary = 1,
    Secondary = 2,
}

/// <summary>
/// IsLocked has only a setter, so the current state cannot be read through this interface, only
/// assigned.
/// </summary>
public interface ILockable : IDisposable
{
    bool IsLocked { set; }
}

/// <summary>
/// Convert maps T1 to T2. Component and Key are read-only, so the converter's identity is fixed
/// from the caller's side.
/// </summary>
public interface IConverter2<T1, T2>
{
    T2 Convert(T1 value);
    MeldeTia.Components.ComponentRegistrySnapshot.Component Component { get; }
    string Key { get; }
}

public interface IRenderer
{
    TerminalScreen.LineInfo GetRun(int line);
    void Draw(int line, int start, int length, TerminalScreen.ILinkAction action);
}

public interface IHitTester
{
    bool Hit(System.Windows.UIElement element, System.Windows.Rect area);
}

/// <summary>
/// Owner and Version are set-only, and Version is ulong?, so callers may assign null as well as a
/// number.
/// </summary>
internal interface ITarget
{
    IBitfieldRecord Source { get; }
    IBitFields Owner { set; }
    ulong? Version { set; }
}

/// <summary>
/// Values rise from None (0) to High (3), so ordinary comparisons such as priority &gt;=
/// Priority.Medium rank them.
/// </summary>
public enum Priority : int
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

[Flags]
public enum SearchFlags2 : int
{
    None = 0,
    First = 1,
    Second = 2,
}

public interface IExpressionParser
{
    /// <summary>
    /// flags is optional and defaults to ViewFlags.None, so Parse(command) and Parse(command,
    /// ViewFlags.None) behave the same.
    /// </summary>
    IShellProcess Parse(BatchCommand command, ViewFlags flags = ViewFlags.None);
}

public interface IBatch
{
    int Size { get; }
    IDocumentInfo[] Items { get; }
    MeldeTia.OperationStatusReporter Status { get; }
}

[Flags]
public enum OptionFlags : int
{
    None = 0,
    Enabled = 1,
}

public interface IRemoteRecord : ISchemaProvider
{
    ByteSlice Header { get; }
    IPathResolver2 Body { get; }
}

/// <summary>
/// CreateFile returns a System.IO.Stream, an IDisposable the caller must dispose. ReportProgress
/// takes processed and total as long, so counts above int.MaxValue fit.
/// </summary>
public interface IFileStore
{
    void CreateDirectory(string path, DateTime time);
    System.IO.Stream CreateFile(string path);
    void ReportProgress(string path, long processed, long total);
    void SetFileWriteTime(string path, DateTime time);
}

public interface IRecord : ICommandHost, IScopeProvider, IActivatable2
{
    StagedTask Progress { get; }
}

public interface IResolver2 : IResolverBase, INamedItem
{
    INamedItem Resolve(string name);
}

public interface ILockProvider : IChangeTracker
{
    IDisposable AcquireLocks(IOptionSet[] options);
}

/// <summary>
/// Combine takes and returns T1, so results can be folded pairwise, while Evaluate maps a single
/// value to an OverlayStyle.
/// </summary>
public interface IComparer2<T1>
{
    OverlayStyle Evaluate(T1 value);
    T1 Combine(T1 first, T1 second);
}

public enum LogLevel2 : int
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
}

/// <summary>
/// The values are sparse, with 3 to 9, 11 and 14 absent, so an arbitrary int cast to ErrorCode may
/// have no name. Enum.IsDefined tests membership.
/// </summary>
public enum ErrorCode : int
{
    None = 0,
    One = 1,
    Two = 2,
    Ten = 10,
    Decade = 10,
    Twelve = 12,
    Thirteen = 13,
    Fifteen = 15,
}

public interface ITextInfo
{
    string Name { get; }
    string Description { get; }
    IBufferInfo GetInfo();
}

public interface IFocusable2 : IRangePair, IVisualLine
{
    bool IsFocused { get; }
    void SetFocus(bool focus, FocusReason reason);
    ITokenRange Focused { get; }
}

/// <summary>
/// Several members have optional parameters: mode defaults to ExtractMode.Default, position to
/// null, name to null and basePath to default(DocumentPath). Those defaults are compiled into
/// callers, so changing them requires a rebuild of every caller.
/// </summary>
public interface IDocumentService : IParameterProvider
{
    ZalmeZa.Documents.DocumentPath DefaultPath { get; }
    string Name { get; }
    IResourceLocation GetOutline(ZalmeZa.Parsing.SemanticOutline.PersistentScope scope);
    IExecutionContext OpenDocument(ZalmeZa.Documents.DocumentPath path, IDirtyTracker tracker, ExtractMode mode = ExtractMode.Default);
    LazyOutlineSource Exists(ZalmeZa.Documents.DocumentPath path, bool create);
    void Reveal(ZalmeZa.Documents.DocumentPath path, ZalmeZa.Editor.Coordinates.SourceCoordinates? position = default);
    ZalmeZa.Documents.DocumentPath ResolvePath(string name = null, ZalmeZa.Documents.DocumentPath basePath = default);
    event EventHandler<ChangeEventArgs> Changed;
}

public static partial class SemanticContracts
{
    /// <summary>
    /// SemanticContracts is a static class used here only as a container, so these interfaces are
    /// referenced as SemanticContracts.IDefinitionResult and similar. IDefinitionResult is an
    /// IConverter over IDefinition, and IDefinitionLocation extends IDefinition with a path and a
    /// position.
    /// </summary>
    public interface IDefinitionResult : IConverter<SemanticContracts.IDefinition>
    {
        bool IsAvailable { get; }
    }

    public interface DefinitionRequest : IEditorPair
    {
        ReportKind Kind { get; }
    }

    public interface IDefinitionLocation : SemanticContracts.IDefinition
    {
        ZalmeZa.Documents.DocumentPath Path { get; }
        ZalmeZa.Editor.Coordinates.SourceCoordinates Position { get; }
    }
}

public enum Strength : int
{
    None = 0,
    Normal = 1,
    Strong = 2,
}

/// <summary>
/// Members are distinct bits from 1 to 8, so Read | WriteIfUnbound is 5, and
/// HasFlag(AccessKind.Write) on that value is false.
/// </summary>
[Flags]
public enum AccessKind : int
{
    None = 0,
    Read = 1,
    Write = 2,
    WriteIfUnbound = 4,
    UseDataContext = 8,
}

/// <summary>
/// ScrollPosition is a double while Index and Total are ints, and Index and ScrollPosition are
/// settable, so a caller can move the tracker directly as well as through Advance and Reset.
/// </summary>
public interface IProgressTracker
{
    int Total { get; }
    double ScrollPosition { get; set; }
    void Advance(IProjectNode node, int amount);
    void Reset();
    IProjectNode Source { get; }
    int Index { get; set; }
}

public interface IDialogHost
{
    System.Windows.Forms.Control HostControl { get; }
    Dictionary<string, string> Properties { get; set; }
}

/// <summary>
/// Every member is read-only, so a consumer observes the context but cannot replace its parts
/// through this interface.
/// </summary>
public interface IDataContext
{
    RelativePath Model { get; }
    string Caption { get; }
    string Description { get; }
    DispatchContext Handler { get; }
    IHistoryProvider History { get; }
    IDocumentContext2[] Columns { get; }
    bool IsReady { get; }
    object Payload { get; }
    IPoolProvider Metadata { get; }
    OptionsData Options { get; }
}

/// <summary>
/// Each member is a single bit, so Visible | Locked is 5.
/// </summary>
[Flags]
public enum ViewOptions : int
{
    None = 0,
    Visible = 1,
    Enabled = 2,
    Locked = 4,
}

public interface ISyntaxItem
{
    object Value { get; }
    EditorFeatures Kind { get; }
    SymbolDisplay Scope { get; }
    TextRange2 Owner { get; }
    ZalmeZa.Editor.Coordinates.SourceCoordinates Position { get; }
    ISyntaxItem[] Children { get; }
    IReferenceResolver Copy();
    /// <summary>
    /// key is passed by reference, so an implementation can overwrite the caller's FileKey. A
    /// change made there is visible to the caller after the call, whatever the bool result.
    /// </summary>
    bool TryMatch(ref FileKey key);
    ZalmeZa.SymbolIndexes.IndexableNameSubtype NameSubtype { get; }
    TextEditRange Lookup(TokenKind kind);
}

public interface ILabelled<T1>
{
    string Label { get; }
    T1 Create();
}

public interface IRetryPolicy
{
    /// <summary>
    /// cancel is passed by reference, so an assignment inside BeginUnit is seen by the caller when
    /// the call returns. SkipFailedUnit receives the header and exception of the failing unit and
    /// returns a bool.
    /// </summary>
    SymbolObserver BeginUnit(UnitHeader header, int index, int count, ref bool cancel);
    bool SkipFailedUnit(UnitHeader header, Exception exception);
    void Log(string message);
}

public enum ScanState : int
{
    None = 0,
    Some = 1,
}

/// <summary>
/// default(OpenState) gives Count 0, IsOpen false and a default Handle. The struct is copied on
/// assignment, so changing a copy does not change the original.
/// </summary>
public struct OpenState
{
    public JobState Handle;
    public int Count;
    public bool IsOpen;
}

[Flags]
public enum TextFlags : int
{
    None = 0,
    Read = 1,
    Write = 2,
}

public interface IRequestHandler2
{
    void Handle(IWidgetFactory factory);
}

public interface INamed2
{
    string Text { get; set; }
}

public interface IDocumentProvider
{
    IWorkItem GetDocument();
}

/// <summary>
/// The type parameters are declared result-first: Transformer&lt;T1, T2&gt; takes a T2 and returns
/// a T1. Transformer&lt;string, int&gt; therefore maps an int to a string.
/// </summary>
public delegate T1 Transformer<T1, T2>(T2 input);

public interface IHandler : IHasState
{
    void Process(TreeChange change);
}

public interface IPlugin : IEditorContextData
{
    ILogSink Config { get; }
    ITemplateEngine Options { get; }
}

/// <summary>
/// default(ErrorLocation) leaves Error null, so code reading a default value must handle the null
/// exception reference.
/// </summary>
public struct ErrorLocation
{
    public Exception Error;
    public ZalmeZa.Documents.DocumentPath Path;
}

public enum DefaultKind : int
{
    Default = 0,
}

public interface IStyleable : IVisualLine
{
    void Apply(ISpanBoundary boundary);
}

/// <summary>
/// Values are sequential from 0 to 6, and there is no [Flags], so members are alternatives rather
/// than combinable bits; Left | Right gives 3, which is Top.
/// </summary>
public enum Anchor2 : int
{
    None = 0,
    Left = 1,
    Right = 2,
    Top = 3,
    Bottom = 4,
    Center = 5,
    Fill = 6,
}

public interface ILookup
{
    ICommandRouter Find(string name);
    bool Match(KeyChord chord);
}

public interface IEnumerableSource
{
    IEnumerable<DocumentFlag> Enumerate();
    int Count { get; }
    bool TryGetFile(ZalmeZa.Documents.DocumentPath path, out bool found);
}

public interface IVisitor2
{
    void Visit(SemanticOutlineDiff diff);
}

public delegate void Callback3<T1, T2, T3>(T1 first, T2 second, T3 third);

public interface IExtendedSource : INamedEntity
{
    bool IsDirty { get; }
    StatusReport Settings { get; }
    event EventHandler Updated;
    void Refresh();
    MultiFileResult[] Entries { get; }
    ErrorLocation[] Regions { get; }
}

/// <summary>
/// XmlSerializer writes public fields as elements. Each [XmlAnyElement] field gathers an
/// unrecognized XML element with the given name ("RemoteHost" or "Configuration") as a raw
/// XmlElement instead of mapping it to a typed member.
/// </summary>
public struct RemoteConfig
{
    public string Address;
    public string UserName;
    public string Key;
    [System.Xml.Serialization.XmlAnyElement("RemoteHost")]
    public System.Xml.XmlElement RemoteHostXml;
    public RemoteSettings Settings;
    [System.Xml.Serialization.XmlAnyElement("Configuration")]
    public System.Xml.XmlElement ConfigurationXml;
}

/// <summary>
/// Each member's value equals its spoken number, so (int)Count8.Five is 5 and casts need no lookup.
/// </summary>
public enum Count8 : int
{
    None = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
    Six = 6,
    Seven = 7,
    Eight = 8,
}

/// <summary>
/// ExitCode is int? while Code is int, so only ExitCode can express "not set" as null.
/// StatusChanged carries StatusEventArgs.
/// </summary>
public interface IDiagnostics
{
    void Log(string message);
    void Flush();
    bool TryRecover();
    bool IsHealthy { get; }
    string Message { get; }
    int Code { get; }
    int? ExitCode { get; }
    event EventHandler<StatusEventArgs> StatusChanged;
}

internal interface IFlagged
{
    bool AltersLine { get; }
}

/// <summary>
/// Items is an array of the nested ManifestItem struct. In default(ManifestInfo) it is null, not
/// empty, so enumerating it needs a null check.
/// </summary>
public struct ManifestInfo
{
    public string Name;
    public string Version;
    public string Description;
    public ManifestInfo.ManifestItem[] Items;

    public struct ManifestItem
    {
        public string Key;
        public string Value;
        public string Note;
    }
}

/// <summary>
/// As with Transformer, the result type comes first: Mapper4&lt;T1, T2, T3, T4&gt; takes a T2, a T3
/// and a T4 and returns a T1.
/// </summary>
public delegate T1 Mapper4<T1, T2, T3, T4>(T2 first, T3 second, T4 third);

public interface IMatcher
{
    /// <summary>
    /// edits is a params array, so callers can list zero or more TextEdit2 values. A call with none
    /// passes an empty array, though an explicit null is still possible.
    /// </summary>
    bool Matches(IEditRequestor requestor, params TextEdit2[] edits);
}

public enum MatchMode : int
{
    None = 0,
    First = 1,
    Second = 2,
    Folded = 3,
}

public enum RetryCount : int
{
    None = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
}

public struct ResourceInfo
{
    public string Name;
    public string Id;
    public string[] Tags;
    public ScanRequest Info;
    public int[] Codes;
}

public enum Answer : int
{
    No = 0,
    Yes = 1,
}

public interface ICommandHandler2 : ILogger
{
    void Handle(ZalmeZa.Commands.CommandLineAction action);
}

public interface IFormatter
{
    string Format(FileDialogRequest request);
    string Render(DialogOwner owner);
}

/// <summary>
/// Read, Write, Execute and Delete are separate bits, so all four together are 15.
/// </summary>
[Flags]
public enum PermissionFlags : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
}

public interface IHasIcon
{
    IDocumentContext2 Icon { get; }
}

/// <summary>
/// The values are powers of two, but the enum lacks [Flags]. One | Hidden is 17, an unnamed value
/// whose ToString is "17" rather than a list of names.
/// </summary>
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

public enum Verbosity : int
{
    None = 0,
    Low = 1,
    High = 2,
}

public interface ISession2 : IDisposable
{
    /// <summary>
    /// Failed is an Action&lt;Exception&gt;, so subscribers receive only the exception, with no
    /// sender.
    /// </summary>
    event Action<Exception> Failed;
    int Count { get; }
    /// <summary>
    /// Open returns an ISnapshotSource, which is IDisposable, so each result of Open is the
    /// caller's to dispose. Get takes an int index, and Count gives the number of entries.
    /// </summary>
    ISnapshotSource Open();
    ChunkInfo Get(int index);
}

public interface IEmitter<T1, T2>
{
    void Emit(EmitContext context);
    void Accept(T2 item);
}

public interface ILayoutEngine : IPositionMapper
{
    IProgressTracker Layout { get; }
    IEnumerable<IProjectNode> Measure(IProjectNode node, int start, int end, bool inclusive);
    IEnumerable<IHasSelection> Wrap(IProjectNode node, IHasSelection selection, int start, int end);
    /// <summary>
    /// Distance returns int?, so an implementation can answer null when it cannot measure between
    /// the two positions, apart from a real 0.
    /// </summary>
    int? Distance(EditPosition from, EditPosition to);
    IRangeResolver Locate(EditPosition position);
    ILayoutProvider Anchor { get; }
}

public struct FlagRecord
{
    public string Name;
    public bool IsEnabled;
}

public interface IPathHolder
{
    VirtualFolder Root { get; }
    string Path { get; }
    void Assign(VirtualFolder root, string path);
}

public interface IOutputWriter : IOutputTarget
{
    void Write(Alignment2 alignment);
    string Format(bool full);
}

public interface IInvalidator
{
    void Invalidate(TextRange2 range, bool immediate);
    /// <summary>
    /// Both methods take a TextRange2 plus a bool, immediate for Invalidate and removeFromView for
    /// CompleteChanges.
    /// </summary>
    void CompleteChanges(TextRange2 range, bool removeFromView);
}

public interface IProvider : IComparable2
{
    LexToken Create();
}

public enum Confirm : int
{
    No = 0,
    Yes = 1,
}

public interface IRowUpdater
{
    void OnNodesChanged();
    /// <summary>
    /// HoldRowUpdating returns an IDisposable, so the caller owns that object and decides when its
    /// Dispose runs.
    /// </summary>
    IDisposable HoldRowUpdating();
}

public interface ISnapshotSource : IDisposable
{
    SlotToken Metadata { get; }
    /// <summary>
    /// address is a ulong, so addresses can exceed 4 GB, while size is an int, so a single block is
    /// limited to int.MaxValue bytes. flags is a ViewFlags2, so combined bits such as First | Third
    /// (5) can be passed.
    /// </summary>
    TableEntry GetBlock(ViewFlags2 flags, ulong address, int size);
    void Commit();
}

public interface IFlagSetter
{
    void Set(FlagKind kind, bool value, bool notify);
}

public interface IRecordSet
{
    AddressMapping[] Rows { get; }
    LineRecord Header { get; }
    StackEntry Index { get; }
    AddressMapping Primary { get; }
    IColumnInfo[] Columns { get; }
    byte[] Bytes { get; }
    uint Size { get; }
    VariableRef[] Items { get; }
    string Name { get; }
}

public interface ISink : ISinkBase, IBlockStore, IDisposable
{
    void Write(object item);
}

public static class Constants
{
    /// <summary>
    /// A const is copied into every assembly that reads it at compile time, so a new value reaches
    /// other assemblies only when they are rebuilt.
    /// </summary>
    public const double DefaultInterval = 120d;
}

public interface IParser
{
    bool CanContinue<T1>();
    void Parse(ZalmeZa.Parsing.SourceParseRequest request);
}

/// <summary>
/// T2 is constrained to EventArgs, so EventCallback&lt;X, string&gt; does not compile.
/// IWorkspace2.Changed and IPresenterHost.Changed use this delegate.
/// </summary>
public delegate void EventCallback<T1, T2>(T1 sender, T2 args) where T2 : EventArgs;

public interface IRuntimeEnvironment
{
    string BaseDirectory { get; }
    string CheckoutRootDirectory { get; }
    FileDownloader Downloader { get; }
    int DownloadThreadLimit { get; }
    string ExtractorDirectory { get; }
    /// <summary>
    /// Both directories are set in one call, so an implementation can change them together rather
    /// than through two separate setters.
    /// </summary>
    void UpdateDirectories(string baseDirectory, string checkoutRootDirectory);
    void LogException(Exception exception, string context);
    DispatchContext Invoker { get; }
}

public enum ExtractMode : int
{
    Default = 0,
    Explicit = 1,
}

public interface INestedSource : IProjectNode
{
    IEnumerable<ISpanBoundary> GetItems();
}

public interface IWorkspace2
{
    IStreamPair Open(CommandWithEnvironment command);
    IProjectDocument[] Plugins { get; }
    /// <summary>
    /// Preferences is an IPool parameterized with a terminal preferences type. Changed uses
    /// EventCallback with TerminalEventArgs, so the sender arrives typed as IWorkspace2.
    /// </summary>
    IPool<GardaTec.Terminal.GlobalSmartTerminalPreferences> Preferences { get; }
    event EventCallback<IWorkspace2, TerminalEventArgs> Changed;
    void Navigate(ZalmeZa.Documents.DocumentPath path, ZalmeZa.Editor.Coordinates.SourceCoordinates? position = default);
    void Rename(string oldName, string newName);
    IFlagsProvider Lookup(ZalmeZa.Documents.DocumentPath path);
    ZalmeZa.Documents.DocumentPath Root { get; }
    ParserPipeline Parse(BatchCommand command);
    void Apply(ItemGroup group);
    void Collect(IResultSource source, List<INode> nodes);
    bool Exists(ZalmeZa.Documents.DocumentPath path);
    ZalmeZa.Documents.DocumentPath Normalize(ZalmeZa.Documents.DocumentPath path);
    ZalmeZa.Documents.DocumentPath Resolve(ZalmeZa.Documents.DocumentPath path, string name, AppHost host);
}

public delegate void ErrorHandler(string message, Exception exception);

public interface IHasKey
{
    TokenKind2 Key { get; }
}

public struct LabelledValue
{
    public string Name;
    public string Value;
}

[Flags]
public enum AccessMask : int
{
    None = 0,
    Read = 1,
    Write = 2,
}

/// <summary>
/// Inherits four interfaces. IEditorView lists ISourceLocator and the same bases again, which C#
/// accepts since repeated interface bases collapse into one.
/// </summary>
public interface ISourceLocator : ILineIndex, IDisplayNameProvider, ILineLookup, ICoordinateMapper
{
    ZalmeZa.Editor.Coordinates.SourceCoordinates GetPosition();
}

[Flags]
public enum Permissions : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Admin = 8,
    ReadWrite = 6,
    CaseSensitive = 8,
}

public interface CompletionContext
{
    IFormatter LookupFSAccessor();
    IVisitor LookupPathTransformer();
}

public delegate void Callback4<T1, T2, T3, T4>(T1 first, T2 second, T3 third, T4 fourth);

public interface ICommandFactory
{
    IQuickActionHost CreateCommandAttachment(IResultSource source);
}

public interface IFileWatcher : IDisposable
{
    ZalmeZa.Documents.DocumentPath[] Files { get; }
    IWatchSession Open(DocumentInfo document);
    bool Contains(DocumentInfo document);
    /// <summary>
    /// data defaults to default(ByteSlice), so Reload() with no argument passes that default value.
    /// </summary>
    void Reload(ByteSlice data = default);
}

public interface IPositionSetter
{
    ZalmeZa.Editor.Coordinates.SourceCoordinates Position { set; }
}

public interface IStateWriter
{
    string Name { get; }
    void Apply(RelativePath path, SourceLocation2 location);
}

public interface IDocumentStore : IEnumerableSource
{
    void Save(ZalmeZa.Documents.DocumentPath path, bool force);
    bool Contains(ZalmeZa.Documents.DocumentPath path);
}

public enum Severity2 : int
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

public interface IPathResolver
{
    ZalmeZa.Documents.DocumentPath Resolve(string path);
}

public interface IUnitInfo
{
    string Symbol { get; }
    uint Code { get; }
    char Separator { get; }
    /// <summary>
    /// Kind is typed as System.Enum, a reference type, so any enum value stored in it is boxed and
    /// its concrete enum type must be checked at run time.
    /// </summary>
    Enum Kind { get; }
}

public interface IPager
{
    int Count { get; }
    OverlayBlock[] GetScrollBars(int first, int count, Dravidor.GUI.Portable.AdvancedEditor.ScrollBarTheme theme);
}

public interface IEditorHost2
{
    LayoutFlags Flags { get; }
    object RawValueForColorMapping { get; }
    object PresenterCache { get; set; }
}

public interface IMatchable<T1>
{
    bool IsFavorite { get; set; }
    DateTime GetTimestamp();
    bool IsMatch(T1 item, DefaultKind kind);
}

public interface IKeyReceiver : IActivatable2
{
    void Dispatch();
}

public interface IRestorable : IRelatedGroupRequestor
{
    bool IsRestoringSavedState { get; }
}

/// <summary>
/// T1 must implement DocumentHost. options defaults to null, and SelectionChanged carries
/// ValueEventArgs&lt;T1&gt;, so handlers see the selected item typed as T1.
/// </summary>
public interface ISelectable<T1> where T1 : DocumentHost
{
    T1 Current { get; }
    void Select(T1 item, SelectionOptions options = null);
    event EventHandler<ValueEventArgs<T1>> SelectionChanged;
}

public delegate void Handler1<T1>(T1 value);

public enum Level2 : int
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

public enum DefaultFlag : int
{
    Default = 0,
}

public interface IDocumentCache
{
    /// <summary>
    /// Fetch and Store both take a Level2, so a stored entry and its later lookup name their level
    /// the same way.
    /// </summary>
    FormatOptions Fetch(IDocumentInfo document, Level2 level);
    void Store(ISnapshotSource2 snapshot, Level2 level);
}

public interface IReleasable : IDisposable
{
    void Release();
}

public interface ITagProvider
{
    void OnLineTokenized(ScanOperation operation);
}

[Flags]
public enum ExtraFlags : int
{
    None = 0,
    Enabled = 1,
}

public interface IAdvancedPresenter : ILayoutElement
{
    AutoRenderVisual Host { get; }
}

/// <summary>
/// Not a [Flags] enum; LowPriority is 4, skipping 3, so a cast of 3 gives an unnamed Phase.
/// </summary>
public enum Phase : int
{
    None = 0,
    First = 1,
    Second = 2,
    LowPriority = 4,
}

public interface IBuilder
{
    IRequestHandler Build(SourceIssue[] issues);
}

/// <summary>
/// Inherits INotifyPropertyChanged twice, once through IQuotable and once directly, which C# merges
/// into one requirement. IsChecked and IsExpanded are the only settable members.
/// </summary>
public interface IViewModel : IQuotable, INotifyPropertyChanged
{
    bool IsChecked { get; set; }
    string Title { get; }
    object Tag { get; }
    bool IsExpanded { get; set; }
    string Tooltip { get; }
    object Content { get; }
}

public interface IIdentity
{
    string Identifier { get; }
    string DisplayName { get; }
    string Describe();
}

public interface ITransformer
{
    CoverageReport Transform(IContainerOwner owner);
}

public interface IEditorView : IAnchoredDocument, IDisplayNameProvider, ILineIndex, ILineLookup, ICoordinateMapper, IUndoable, ISourceLocator
{
    string GetLine(int line);
    TextRange2 Caret { get; set; }
}

public interface ITokenRange : IHasSelection
{
    int Length { get; }
    ItemFlags Kind { get; }
}

public enum Stage2 : int
{
    None = 0,
    Some = 1,
    All = 2,
}

public interface ILinkHandler
{
    OutlineNode Link { get; }
    void Subscribe(ZalmeZa.Editor.Interfaces.IClickableCodeAnnotationLink link);
    void Unsubscribe(ZalmeZa.Editor.Interfaces.IClickableCodeAnnotationLink link);
}

/// <summary>
/// No invariant ties Start to End, so nothing stops End being less than Start. default(Span) has
/// both at 0.
/// </summary>
public struct Span
{
    public long Start;
    public long End;
}

/// <summary>
/// Re-lists IEditorSession's own bases, which adds no members. CreateAnchor's line parameter
/// defaults to null, and ToSourceCoordinates converts an EditPosition into SourceCoordinates.
/// </summary>
public interface IEditorController : IEditorSession, DocumentHost, IDisposable, IEditingHost
{
    void Close();
    ISpanBoundary CreateAnchor(ZalmeZa.Editor.Coordinates.SourceCoordinates position, Action2 action, IVisualLine line = null);
    void Undo();
    IEditingSession GetLineHandle();
    ZalmeZa.Editor.Coordinates.SourceCoordinates ToSourceCoordinates(EditPosition position);
}

public interface ISchemaProvider
{
    ISyntaxTree Resolve(SourceDocument document, IActivatable2 context);
    string Name { get; }
}

public enum Mode2 : int
{
    None = 0,
    Backward = 1,
}

/// <summary>
/// ReadBlock and WriteBlock use a 64-bit address with 32-bit sizes and counts. Changed is a
/// StatusCallback event, and Sizes returns an int array.
/// </summary>
public interface IBlockStore : IDisposable
{
    void Flush();
    event StatusCallback Changed;
    int[] Sizes { get; }
    byte[] ReadBlock(ulong address, int size);
    void WriteBlock(ulong address, byte[] data, int offset, int count);
    bool Verify();
}

public interface ISubscriptionSource
{
    IDisposable Subscribe(IQueryHandler handler);
}

public interface IItemsSource2
{
    IEnumerable<INode> Items { get; }
}

/// <summary>
/// FilesAndDirectories is a bit of its own (128), not Files (64) plus another bit, so
/// HasFlag(ItemOptions.Files) on FilesAndDirectories is false.
/// </summary>
[Flags]
public enum ItemOptions : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Hidden = 8,
    Locked = 16,
    ShowErrors = 32,
    Files = 64,
    FilesAndDirectories = 128,
}

public interface IConnector
{
    IBlockStore Connect(SourceInfo.Endpoint endpoint, ConnectionOptions options);
}

public enum Slot : int
{
    Default = 0,
}

public struct KeyValue
{
    public string Key;
    public string Value;
}

public enum Grade : int
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

public enum Choice : int
{
    No = 0,
    Yes = 1,
}

public interface IBindable : INotifyPropertyChanged, IWatchTarget
{
    object Data { get; }
    bool IsActive { get; set; }
    string Label { get; }
}

public interface IPanelState
{
    TextRange2 Left { get; }
    TextRange2 Right { get; }
    IPresenterHost Controller { get; set; }
    /// <summary>
    /// Size has the type Justification; by its property name alone, it should not be read as a
    /// numeric size.
    /// </summary>
    Justification Size { get; set; }
    TextEdit2 Capture();
}

public interface DialogContent
{
    string WindowTitle { get; }
    void Validate();
}

public interface IExpansionTracker : IDisposable
{
    void Track(ITreeViewNode node);
    bool IsTracking(ITreeViewNode node);
}

public interface IByteSource2
{
    byte[] Read(long offset, int count);
}

public interface ICommandTargetSender : IMessageSender
{
    Dravidor.ObjectSystem.ISystematicCommandTarget Target { get; }
}

public enum TwoState : int
{
    First = 0,
    Second = 1,
}

public enum Level4 : int
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
}

public interface ConfirmationProvider
{
    DispatchContext Dispatcher { get; }
    /// <summary>
    /// The bool? result gives three outcomes: true, false and null. ConfirmWithMemoryFlag takes its
    /// YesNoAsk flag by reference, so an implementation can update the caller's stored choice.
    /// </summary>
    bool? ConfirmYesNo(string question);
    bool ConfirmWithMemoryFlag(ref MeldeTia.Settings.YesNoAsk flag, string question);
}

public interface ISelectionExtender : ISelectionHandler
{
    void Extend(ZalmeZa.Editor.Coordinates.SourceCoordinates anchor, ZalmeZa.Editor.Coordinates.SourceCoordinates start, ZalmeZa.Editor.Coordinates.SourceCoordinates end);
}

public interface ISyntaxTree
{
    ISyntaxItem[] Nodes { get; }
    ISchemaProvider Schema { get; }
    string Name { get; }
}

public interface IPresenterHost
{
    IPanelState State { get; }
    void Refresh();
    EditPosition Capture();
    event EventCallback<IPresenterHost, CancelRequestEventArgs> Changed;
}

public enum TokenKind : int
{
    None = 0,
    Ident = 1,
    Number = 2,
    String = 3,
    Keyword = 4,
}

/// <summary>
/// The constraint struct, Enum limits T1 to enum types. Generation is an int that callers can
/// compare between reads.
/// </summary>
public interface IHighlighter<T1> where T1 : struct, Enum
{
    int Generation { get; }
    IEnumerable<EnumRange<T1>> GetHighlightBlocks();
}

public enum LogSeverity : int
{
    None = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
}

/// <summary>
/// T1 must be a reference type that implements INamedNode. FilterChanged is a plain EventHandler
/// without typed arguments.
/// </summary>
public interface IFilterable<T1> where T1 : class, INamedNode
{
    FilterMatch ApplyFilterToNode(T1 node);
    bool ShowAllNodes { get; }
    event EventHandler FilterChanged;
}

public enum Rank : int
{
    None = 0,
    One = 1,
    Two = 2,
    Three = 3,
}

public enum Step : int
{
    None = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
}

public interface ICounter
{
    int Increment(int amount, string name);
}

public interface IQuotable : INotifyPropertyChanged
{
    ZalmeZa.Parsing.SemanticOutline.ReferencedNodeQuotingMode GetQuoting();
}

public delegate void Notifier<T1>(T1 sender, string name, object value);

/// <summary>
/// AbsoluteToRelative and RelativeToAbsolute are 1 and 2 without [Flags], so they are alternatives;
/// OR-ing them gives 3, which has no name.
/// </summary>
public enum Flag : int
{
    None = 0,
    AbsoluteToRelative = 1,
    RelativeToAbsolute = 2,
}

public interface ISelectionHandler
{
    SpanMapping[] Ranges { get; }
    bool Contains(TextRange2 range);
    /// <summary>
    /// position is passed by reference, so TryMove can move the caller's coordinate in place, and
    /// the bool reports the outcome. Move instead returns a new coordinate, with forward defaulting
    /// to true and strict to false.
    /// </summary>
    bool TryMove(ref ZalmeZa.Editor.Coordinates.SourceCoordinates position, bool forward = true, ChangeTracker.MappingMode mode = ChangeTracker.MappingMode.Default);
    ZalmeZa.Editor.Coordinates.SourceCoordinates Move(ZalmeZa.Editor.Coordinates.SourceCoordinates position, ChangeTracker.MappingMode mode, bool forward = true, bool strict = false);
    bool Check(TextRange2 range);
}

public interface IAnnotationSource
{
    ZalmeZa.Editor.Interfaces.IClickableCodeAnnotationLink[] Links { get; }
    event EventHandler Changed;
}

public interface IKeyBlob
{
    string Name { get; }
    int Version { get; }
    /// <summary>
    /// Transform takes an array of ByteSegment values plus a separate count and returns a new byte
    /// array. Name and Version identify the blob.
    /// </summary>
    byte[] Transform(ByteSegment[] segments, int count);
}

public struct LabelRecord
{
    public string Label;
}

public interface IScriptContext : IScriptItem, INamedItem
{
    System.Type Type { get; }
    object Value { get; set; }
}

public enum Action2 : int
{
    None = 0,
    Normal = 1,
    Force = 2,
}

public interface IColumnMeta : ITokenRange, IHasSelection
{
    string Text { get; }
    IEditorHost2 Kind { get; }
}

public interface IAnnotationModel
{
    void Apply(AnnotationUpdate update);
    event PairHandler<IAnnotationModel, IItemSource> DocumentChanged;
    event PairHandler<IAnnotationModel, IBreakpointHost> SelectionChanged;
    IItemSource Anchor { get; }
    IBreakpointHost Focus { get; }
}

public interface IShellHost
{
    MiResult GetFile(string path, bool create = true);
    void Open(string path);
    void Close(string path);
    string Normalize(string path);
    CommandResult Execute(string command, string[] arguments);
    void SetIndent(int indent);
    void Resize(Orientation2 orientation, int size);
    void Select(BuildState state, bool activate, bool focus);
    void Insert(string text, int position, bool select);
    IScope2 BeginScope();
}

public struct KindRecord
{
    public Slot Kind;
}

public interface IPathNormalizer
{
    string Normalize(string path);
}

public struct SourceInfo2
{
    public string Name;
    public string Title;
    public string Url;
    public string Hash;
    public bool IsLocal;
    public bool IsSigned;
    public ITemplateEngine Source;
}

/// <summary>
/// Each member is a separate bit from 1 to 1024. Read | Write | Execute is 7, and all eleven named
/// bits together are 2047.
/// </summary>
[Flags]
public enum FileAccess2 : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Admin = 16,
    Hidden = 32,
    Shared = 64,
    Archive = 128,
    Temporary = 256,
    Compressed = 512,
    Nested = 1024,
}

/// <summary>
/// Name, Type, Link and Info are 32-bit, while Flags, Address, Offset, Size, AddressAlignment and
/// EntrySize are 64-bit, so a value narrower than 64 bits widens into those properties without
/// loss. IsAllocated and HasFileData are read-only, and Clone returns an IBitfieldRecord rather
/// than a concrete type.
/// </summary>
[DualType(typeof(SectionHeader32), typeof(SectionHeader64))]
public interface IBitfieldRecord
{
    uint Name { get; set; }
    uint Type { get; set; }
    ulong Flags { get; set; }
    ulong Address { get; set; }
    ulong Offset { get; set; }
    ulong Size { get; set; }
    uint Link { get; set; }
    uint Info { get; set; }
    ulong AddressAlignment { get; set; }
    ulong EntrySize { get; set; }
    bool IsAllocated { get; }
    bool HasFileData { get; }
    IBitfieldRecord Clone();
}

public interface IHasCount
{
    int Count { get; }
}

/// <summary>
/// Internal, so it can be used only within this assembly. It adds a single IsReady flag to
/// IEditRequestor.
/// </summary>
internal interface IReadyState : IEditRequestor
{
    bool IsReady { get; }
}
