// Pending (H3 owns the contract files): the smallest copies of the declarations in src/ESPFetcher.2.cs that the
// advanced editor control (AdvancedEditorPresenter and its layers) uses. Delete this file when ESPFetcher.2.cs is in the build.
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

public interface IDockPanel {
    System.Windows.FrameworkElement Control { get; }
    Dravidor.GUI.Portable.AdvancedEditor.PortableDirection Edge { get; }
    int Order { get; }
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

public interface ICaretTracker {
    ZalmeZa.Editor.Coordinates.SourceCoordinates CaretPosition { get; set; }
    TextRange2 Selection { get; set; }
}

public interface IEnumBrushMap<T1> where T1 : System.Enum {
    System.Windows.Media.Brush GetBrush(T1 value);
}

public interface IMessageSender {
}

public interface ILayoutElement {
    Severity LayoutKind { get; }
    IControlsLayer Destination { get; }
    System.Windows.Size Measure(System.Windows.Size availableSize);
    void ArrangeOnLayer(ILineView line, LayerClip clip);
}

public interface ILayoutPassSession : System.IDisposable {
    ILayoutElement CreateLineRelatedElement(ILineView line, ILayoutElement element);
    ReadyState Pass { get; }
}

public interface ILayoutProvider2 {
    ILayoutPassSession BeginLayoutPass(IEditorContext context);
}

public interface IEditorContext {
    EditRange SelectionRange { get; }
    int AutoScrollDelta { get; }
    Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorTheme Theme { get; }
    ILayoutEngine View { get; }
}

internal interface IScaleConverter {
    double ToScaled(int value);
    int ToUnscaled(double value);
    int Precision { get; }
}

public interface IProjectNode {
    ik9 Settings { get; set; }
    string Key { get; }
    TokenCategory Source { get; }
    ItemFlags Kind { get; }
    System.Collections.Generic.IEnumerable<ILineItem> GetItems(bool recursive);
    IProjectNode Parent { get; }
    EditPosition Lookup(int index, ClickKind kind);
}

public enum ReadyState : int {
    Pending = 0,
    Ready = 1,
    LineStatus = 2,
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

public interface IEntryProvider {
    System.Collections.Generic.IEnumerable<IPairHolder> GetEntries();
}

public interface ILayoutInvalidator {
    void InvalidateEditorLayout();
}

public interface IWidgetFactory {
    System.Windows.UIElement Create(IHighlightable item);
}

public interface IHighlightable {
    bool IsHighlighted { get; set; }
    event System.EventHandler Changed;
}

public interface IAnnotationNotifier : ZalmeZa.Editor.Interfaces.IClickableCodeAnnotationLink {
    event System.EventHandler<SelectionChangedEventArgs3> Activated;
}

public interface IDockBinder : IDockPanel {
    void Bind(TooltipRequestEventArgs args, IProjectNode node);
}

public delegate void PairHandler<T1, T2>(T1 first, T2 second);

public struct CounterBlock {
    public int Count;
}
