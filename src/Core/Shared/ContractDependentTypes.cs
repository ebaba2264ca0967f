using System;
using ZalmeZa.Documents;

/// <summary>A document's state as the change tracker reports it.</summary>
public struct DocumentInfo
{
    public readonly DocumentPath Path;
    /// <summary>Recursive = has unsaved changes, Hidden = open in a visible editor (see DocumentChangeTracker.TrackedDocument.Info).</summary>
    public readonly ReadOptions Options;
    public readonly DateTime LastChanged;

    public DocumentInfo(DocumentPath path, ReadOptions options, DateTime lastChanged)
    {
        Path = path;
        Options = options;
        LastChanged = lastChanged;
    }

    /// <summary>True if the document has unsaved changes (its text differs from the file on disk).</summary>
    public bool HasUnsavedChanges => (Options & ReadOptions.Recursive) != 0;

    public override string ToString() => $"{Path} ({Options}, {LastChanged})";
}

/// <summary>Asks a completion item for its documentation.</summary>
public class DocumentationRequest
{
    public readonly RenderOptions4 Options;

    public DocumentationRequest(RenderOptions4 options)
    {
        Options = options;
    }
}

/// <summary>A slot that holds the current value of a registered object and tells when it is replaced.</summary>
public interface IEnumerator2<T>
{
    T Current { get; }
    /// <summary>Incremented each time the value is replaced.</summary>
    int Index { get; }
    string Key { get; }
    event EventCallback<IEnumerator2<T>, IndexedValueEventArgs<T>> Moved;
}

/// <summary>An outline node taken into a scan (ScanRequest.Rules): Critical = take the node with its children, High = merge children.</summary>
public class OutlineEntry
{
    public readonly OutlineNode Node;
    public readonly Priority2 Kind;
    public readonly OutlineEntry[] Children;

    public OutlineEntry(OutlineNode node, Priority2 kind, OutlineEntry[] children)
    {
        Node = node;
        Kind = kind;
        Children = children;
    }

    /// <summary>
    /// A null Node gives null.
    /// </summary>
    public override string ToString() => Node?.ToString();
}

/// <summary>
/// Base of the highlight feeds of a document view (line styles, overlays, segments): each subclass is an
/// <see cref="IHighlighter{T1}"/>, and the adapter exposes it to the scroll-bar markers and the editor.
/// </summary>
public abstract class LogicalOverlayAdapter<T> where T : struct, Enum
{
    /// <summary>
    /// The cast throws InvalidCastException unless the concrete subclass implements
    /// IHighlighter&lt;T&gt;, so every subclass must implement it.
    /// </summary>
    IHighlighter<T> Highlighter => (IHighlighter<T>)this;

    /// <summary>Changes whenever the highlight blocks change.</summary>
    public int Generation => Highlighter.Generation;

    /// <summary>
    /// Read Generation together with the blocks to tell later whether they have changed.
    /// </summary>
    public System.Collections.Generic.IEnumerable<EnumRange<T>> GetHighlightBlocks() => Highlighter.GetHighlightBlocks();
}
