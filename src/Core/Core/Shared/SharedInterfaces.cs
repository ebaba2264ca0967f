/*
 * Global-namespace interfaces for fragment parsing, value storage, item lookup, dialog content,
 * path resolution, symbol listing, refresh, descriptors, flags, activation, checksums and file
 * locations. IDescriptor.Resolve returns an IFileLocation, which is declared here.
 * ISymbolCollection extends IStepProvider.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa.Documents;

public interface IFragmentParser
{
    /// <summary>
    /// position is passed by ref, so a parser can move the caller's index forward while it reads up
    /// to the terminator character.
    /// </summary>
    ICompletionProvider Parse(CompletionContext context, string text, ref int position, char terminator);
}

public interface IValueStore
{
    string GetValue(INamedItem item);
    void SetValue(INamedItem item, string value);
}

public interface IItemProvider
{
    ItemEntry GetItem(int index);
}

public interface IDialogContentProvider<T>
{
    /// <summary>
    /// Receives the host, window and button bar and returns the control to show; CompleteOrThrow
    /// then builds a T from a button click's arguments.
    /// </summary>
    UserControl ConfigureWindowAndCreateControl(AppHost host, ModalContentWindow window, BottomButtonBar buttonBar);
    T CompleteOrThrow(ButtonClickEventArgs args);
}

public interface IPathResolver3
{
    DocumentPath Resolve(string path);
}

public interface ISymbolCollection : IStepProvider
{
    /// <summary>
    /// Exposes the symbols as a lazy IEnumerable of IQueryRunner rather than an array.
    /// </summary>
    IEnumerable<IQueryRunner> Symbols { get; }
}

public interface IRefreshable2<T>
{
    void Refresh();
}

public interface IDescriptor
{
    string Name { get; }
    string Caption { get; }
    CompletionKind Kind { get; }
    RenderFlags RenderFlags { get; }
    /// <summary>
    /// Maps a documentation request to an IFileLocation, which is declared further down in this
    /// file.
    /// </summary>
    IFileLocation Resolve(DocumentationRequest request);
    int Count { get; }
    uint Weight { get; }
}

public interface IFlagsProvider
{
    bool IsEnabled { get; }
    bool IsVisible { get; }
    CompletionItem[] GetItems(CommandSnapshot snapshot);
}

public interface IActivatable3
{
    bool IsActive { get; set; }
    void Activate();
    void Execute(IColorTimings timings, IErrorSink errorSink);
}

public interface IChecksumCalculator
{
    /// <summary>
    /// Reduces a 64-bit input to a 32-bit result.
    /// </summary>
    uint ComputeChecksum(ulong value);
}

public interface IFileLocation
{
    string Directory { get; }
    string FileName { get; }
    string Extension { get; }
    void Validate();
}
