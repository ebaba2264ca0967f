// Pending (H11): copy of H2's declaration in Core/Shared/ContractDependentTypes.cs.pending (waits for the contract
// files); delete when that file is compiled.
using System;

/// <summary>
/// Base of the highlight feeds of a document view (line styles, overlays, segments): each subclass is an
/// <see cref="IHighlighter{T1}"/>, and the adapter exposes it to the scroll-bar markers and the editor.
/// </summary>
public abstract class LogicalOverlayAdapter<T> where T : struct, Enum
{
    IHighlighter<T> Highlighter => (IHighlighter<T>)this;

    /// <summary>Changes whenever the highlight blocks change.</summary>
    public int Generation => Highlighter.Generation;

    public System.Collections.Generic.IEnumerable<EnumRange<T>> GetHighlightBlocks() => Highlighter.GetHighlightBlocks();
}
