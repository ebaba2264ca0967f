// Pending (H3 owns the contract files): the smallest copies of the declarations in
// src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs that the advanced editor control uses.
// Delete this file when Interop.cs is in the build.
using System;
using System.Collections.Generic;

internal interface IInlineHost : IScope
{
    int LastLayoutGeneration { get; set; }
    ILayoutElement Presenter { get; }
    void DetachFromElement();
}

public interface IAdvancedPresenter : ILayoutElement
{
    AutoRenderVisual Host { get; }
}

public interface IHitTester
{
    bool Hit(System.Windows.UIElement element, System.Windows.Rect area);
}

public interface IPager
{
    int Count { get; }
    OverlayBlock[] GetScrollBars(int first, int count, Dravidor.GUI.Portable.AdvancedEditor.ScrollBarTheme theme);
}

public interface IComparer2<T1>
{
    OverlayStyle Evaluate(T1 value);
    T1 Combine(T1 first, T1 second);
}

public interface IHighlighter<T1> where T1 : struct, Enum
{
    int Generation { get; }
    IEnumerable<EnumRange<T1>> GetHighlightBlocks();
}

public enum ToggleMode2 : int
{
    Disabled = 0,
    Enabled = 1,
}

public interface IEditorSession
{
    IEditorHost Document { get; }
    ICaretTracker Caret { get; }
    ILayoutEngine Ruler { get; }
    void Restore(Weekday day, int value);
    LexToken ResolvePosition(ZalmeZa.Editor.Coordinates.SourceCoordinates position, ClickKind kind = ClickKind.Default);
}

public interface IEditorHost2
{
    object RawValueForColorMapping { get; }
}

public interface ILayoutEngine
{
    int? Distance(EditPosition from, EditPosition to);
}

public interface ITokenRange : IHasSelection
{
    int Length { get; }
    ItemFlags Kind { get; }
}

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

public enum ClickKind : int
{
    Default = 0,
    Alternate = 1,
}

public enum MatchMode : int
{
    None = 0,
    First = 1,
    Second = 2,
    Folded = 3,
}

public interface INamed2
{
    string Name { get; set; }
}

public interface ConfirmationProvider
{
}

public interface IPairHolder
{
    ITokenRange First { get; }
    ITokenRange Second { get; set; }
    IHasEnabled Owner { get; }
}

public interface IHasKey
{
    TokenKind2 Key { get; }
}

public interface INestedSource : IProjectNode
{
    IEnumerable<ISpanBoundary> GetItems();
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

public interface IItemsSource2
{
    IEnumerable<INode> Items { get; }
}

public interface IAnnotationSource
{
    ZalmeZa.Editor.Interfaces.IClickableCodeAnnotationLink[] Links { get; }
    event EventHandler Changed;
}
