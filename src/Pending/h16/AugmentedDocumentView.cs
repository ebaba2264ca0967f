// Pending (H16): the plain declaration the contract files (ESPFetcher.2.cs, Interop.cs) name; the real one is in
// src/Split/AugmentedDocumentView.cs and Split/SegmentLocator.cs, still out of the build. Delete this file when that one is in.
internal partial class AugmentedDocumentView
{
    public abstract class ViewLine { }
}
