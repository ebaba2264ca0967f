// Interfaces that the contract files (ESPFetcher.2.cs, Interop.cs) and their implementers name.
// Each carries the members its callers and implementers use; the editor, outline and terminal issues flesh them out.

public interface IBufferInfo { }
public interface IChangeTracker { }
public interface IColorTimings { }
public interface IColumnInfo { }
public interface ICommandHandler { }
public interface ICommandRouter { }
public interface IComparable2 { }
public interface ICompletionProvider { }
public interface IControlsLayer { }
public interface IConverter<T1> { }
public interface ICoordinateMapper { }
public interface IDecoratedText { }
public interface IDocumentComponent { }
public interface IDocumentContext2 { }
public interface IDocumentInfo { }
public interface IDocumentSession { }
public interface IEditRequestor { }
public interface IEditingHost { }
public interface IEditorContextData { }
public interface IEditorDocument { }
public interface IEditorHost { }
public interface IFactoryProduct { }
public interface IFileSink { }
public interface IHasEnabled { }
public interface IHasPosition { }
public interface IHasSelection
{
    IScope Selection { get; }
}
public interface IItemSession { }
public interface ILayoutProvider { }
public interface ILineItem { }
public interface ILineView { }
public interface ILocalizedText { }
public interface ILoggerScope { }
public interface IMessageSink { }
public interface INamed { }
public interface INamedEntity { }
public interface INode { }
public interface IObserverRegistry<T1, T2> { }
public interface IOutputTarget { }
public interface IParameterProvider { }
public interface IPathFormatter { }
public interface IProjectComponent { }
public interface IQueryHandler { }
public interface IRangeResolver { }
public interface IReferenceResolver { }
public interface IRegistry { }
public interface IRelatedGroupRequestor { }
public interface IRemoteHost { }
public interface IRequestHandler { }
public interface IResetTarget { }
public interface IResolverBase { }
public interface IResourceLocation { }
public interface IResultSource { }
public interface IScope { }
public interface IScriptItem { }
public interface ISearchContext { }
public interface IShellProcess { }
public interface ISinkBase { }
public interface ISpanBoundary { }
public interface ITemplateEngine { }
public interface ITextLine { }
public interface ITokenizer { }
public interface ITrackable { }
public interface IUndoable { }
public interface IValueInspector { }
public interface IValueOwner { }
public interface IVisitor { }
public interface IVisualLine { }
public interface IWatchSession : System.IDisposable
{
    void Finish();
}
public interface IWatchTarget { }
public interface IWritableVolume { }
public interface IZoomable { }

public delegate void ChangeHandler(object sender, System.EventArgs e);
