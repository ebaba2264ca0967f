/*
 * Nested types of the view: the visible list, a scroll cursor, the line hierarchy, positioned text
 * segments, a column resolver, augmentation sessions and three highlight providers. Each line
 * carries a logical index in Count, a visible index, and a Proxy link to the composite line that
 * shows it when folded. Lookup and SegmentLocator turn character offsets or columns into edit
 * positions on those lines. An augmentation set owns one slot index into every line's slot array;
 * registering items, closing scopes and dispatching either drop or adjust the owner's cache and
 * raise Changed. Highlight providers turn per-line categories into runs in logical or visible
 * coordinates and expose generation counters for change detection.
 */
using SourceType = ZalmeZa.Editor.Coordinates.SourceCoordinates;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using MeldeTia.Collections;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

partial class AugmentedDocumentView
{
    /// <summary>
    /// ReplaceRange overwrites the overlap, then inserts the extra items or removes the surplus;
    /// e.g. start 4, three old and five new overwrites 4..6 and inserts two at 7, while three old
    /// and one new overwrites 4 and removes two at 5.
    /// </summary>
    class VisibleLineList : List<ViewLine>, IIndexedCollection
    {
        public void ReplaceRange(int start, int oldCount, ViewLine[] newItems)
        {
            int lenIn = newItems.Length, lenExisting = oldCount;
            int len = Math.Min(oldCount, lenIn);

            for(int i = 0; i < len; i++)
                this[start + i] = newItems[i];
            if(lenIn > lenExisting)
                InsertRange(start + len, newItems.Skip(len).ToArray());
            else if(lenIn < lenExisting)
                RemoveRange(start + lenIn, lenExisting - lenIn);
        }
    }
    /// <summary>
    /// position is a fractional visible index. pendingLine is a line to re-find after the
    /// projection changes, resolved lazily by Reset.
    /// </summary>
    class ViewCursor : IProgressTracker
    {
        AugmentedDocumentView owner;
        double position;
        IProjectNode pendingLine;
        public ViewCursor(AugmentedDocumentView owner)
        {
            this.owner = owner;
        }
        public int Total => owner.GetVisibleLines().Count;
        public IProjectNode Source
        {
            get
            {
                // The fractional position is truncated; an out-of-range index falls back to the
                // last line, which is null for an empty list.
                int i = (int)position;
                var lines = owner.GetVisibleLines();
                if(i < 0 || i >= lines.Count)
                    return lines.LastOrDefault();
                return lines[i];
            }
        }
        public int Index 
        {
            get
            {
                // Reports the Count of the first line at or after the position whose Count is
                // non-negative, or 0 if none is found.
                var line = owner.GetVisibleLines();
                for(int i = (int)position; i < line.Count; i++)
                {
                    int index = line[i].Count;
                    if(index >= 0)
                        return index;
                }
                return 0;
            }

            set 
            {
                // Out-of-range values are ignored; a valid one only takes effect at the next
                // Reset.
                if(value >= 0 && value < owner.logicalLines.Count)
                    pendingLine = owner.logicalLines[value];
            }
        }

        double IProgressTracker.ScrollPosition
        {
            get
            {
                // Reading the scroll position first resolves any pending line, so callers see the
                // re-found location.
                Reset();
                return position;
            }
            set => position = value;
        }

        public void Reset() 
        {
            // The exchange takes and clears the pending line in one step, so it is applied only
            // once.
            ViewLine l = Interlocked.Exchange(ref pendingLine, null) as ViewLine;
            if(l == null)
                return;
            var all = owner.GetVisibleLines();
            int i = l.GetIndexIn(owner);
            if(i >= 0 && i < all.Count)
                position = i;
            else
            {
                // A folded line has no visible index, so the cursor lands on the first visible
                // line whose Count is at least the line's; e.g. pending Count 7 with visible
                // Counts 3, 5, 9 lands on 9. A non-positive Count leaves the position unchanged.
                i = l.Count;
                if(i <= 0) return;
                for(int j = 0; j < all.Count; j++)
                {
                    var k = all[j].Count;
                    if(k >= i)
                    {
                        position = j;
                        return;
                    }
                }
            }
        }

        public void Advance(IProjectNode node, int offset)
        {
            ViewLine line;
            if ((line = node as ViewLine) != null)
            {
                pendingLine = null; //Cancel transient positioning
                var lines = owner.GetVisibleLines();
                // Explicit movement cancels a pending re-find and clamps to the range from 0 to
                // Count, one past the last line.
                position = Math.Max(0, Math.Min(line.GetIndexIn(owner) + offset, lines.Count));
            }
        }

        internal void SaveCurrentLine()
        {
            // An existing pending line is kept, so repeated saves before a Reset do not overwrite
            // it with a transient line.
            if(pendingLine == null)
                pendingLine = Source;
        }
    }

    /// <summary>
    /// Base for every line in the view. Count is the logical line number (Key shows it one-based),
    /// VisibleIndex is assigned by rebuilds and is -1 when the line is folded, and slots holds
    /// per-augmentation items indexed by slot.
    /// </summary>
    public abstract class ViewLine : IProjectNode, IHasCount
    {
        int visibleIndex = -1;
        public abstract IList<ITokenRange> GetSegments();
        public virtual int Count { get; internal set; }
        public int VisibleIndex
        {
            protected get { return visibleIndex; }
            set { visibleIndex = value; }
        }
        NodeSettings settings;
        public NodeSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        public virtual string Key => $"{Count + 1}";

        IProjectNode parent;
        public virtual IProjectNode Parent
        {
            get { return parent; }
            internal set { parent = value; }
        }

        internal ViewLine Proxy {get; set; }

        CompactArray<ILineItem> slots;

        /// <summary>
        /// Maps a character offset on this line to an edit position. A folded line first looks for
        /// its own segment inside the proxy so offsets stay relative to this line's text. Otherwise
        /// it walks running lengths; e.g. lengths 3 and 4 at offset 3 give the first segment at 3
        /// for Default, but the second segment at 0 for Alternate. A default-outline segment
        /// starting exactly at the offset wins, and offsets past the end clamp to the last
        /// segment's end.
        /// </summary>
        public EditPosition Lookup(int offset, ClickKind kind = ClickKind.Default)
        {
            var actual = Proxy ?? this;
            var segments = actual.GetSegments();
            if (actual != this) //offset is within this line, not within the composite line that shows it
                foreach (LineSegment2 own in segments.OfType<LineSegment2>())
                    if (own.Position.Owner == this && offset >= own.StartOffset && offset <= own.EndOffset)
                        return new EditPosition(actual, own, offset - own.StartOffset);
            if(segments.Count == 0)
                return new EditPosition(actual, null, 0);

            int totalPos = 0;
            for (int pieceIndex = 0; pieceIndex < segments.Count; pieceIndex++)
            {
                ITokenRange segment = segments[pieceIndex];
                if (kind == ClickKind.Alternate && (totalPos >= offset || totalPos + segment.Length > offset))
                    return new EditPosition(actual, segment, offset - totalPos);
                if (totalPos == offset && segment is IHasOutline outline && outline.Outline == default)
                    return new EditPosition(actual, segment, offset - totalPos);
                totalPos += segment.Length;
               
                if (kind == ClickKind.Default && totalPos >= offset)
                    return new EditPosition(actual, segment, offset - (totalPos - segment.Length));
                if (pieceIndex == segments.Count - 1)
                    return new EditPosition(actual, segment, segment.Length);
            }
            return default(EditPosition);
        }

        public int GetIndex(bool visible)
        {
            return visible ? VisibleIndex : Count;
        }
        public int GetIndexIn(AugmentedDocumentView view)
        {
            return GetIndex(view.IsRemapped);
        }

        /// <summary>
        /// End column of the last segment when it is a LineSegment2, otherwise 0.
        /// </summary>
        public int TrailingWidth => (GetSegments().LastOrDefault() as LineSegment2)?.EndColumn ?? 0;

        /// <summary>
        /// The base version ignores includeNested and skips empty slots.
        /// </summary>
        public virtual IEnumerable<ILineItem> GetItems(bool includeNested)
        {
            var e = slots;
            if (e == null)
                return null;
            return e.WhereNotNull();
        }

        public virtual TokenCategory Source => TokenCategory.None;
        public ItemFlags Kind
        {
            get { return itemFlags; }
            private set { itemFlags = value; }
        }
        ItemFlags itemFlags;

        internal void AddFlags(ItemFlags flags)
        {
            // Flags are only ever added here, never cleared.
            Kind |= flags;
        }

        internal void SetSlot(int slot, ILineItem item)
        {
            // The slot array is created on first use, and ProvideSlot makes room for the requested
            // slot.
            var e = (slots ?? (slots = new CompactArray<ILineItem>(1024, 4, 3)));
            e.ProvideSlot(slot) = item;
        }

        internal void ClearSlot(int slot)
        {
            // Slots beyond the array, or a line with no array, are ignored.
            if(slot >= 0 && slot < slots?.Length)
                slots[slot] = null; 
        }
    }
    /// <summary>
    /// Exists only to host slot items for augmentations placed past the last logical line.
    /// </summary>
    class SentinelLine : ViewLine
    {
        public override IList<ITokenRange> GetSegments()
        {
            throw new NotSupportedException();
        }
    }
    internal abstract class ProxyLine : ViewLine
    {
        public abstract bool Matches(ViewLine line, SourceType location);
        public abstract void ClearCache();
        public abstract void ResetHighlight();
    }
    /// <summary>
    /// Shows one or more logical lines as a single visible line. entries holds the ordered pieces,
    /// each either a source-line range between two boundaries or an inserted segment with an
    /// optional scope. sourceLines lists the lines whose text appears, and children every logical
    /// line folded into this one. Count and Parent come from the first source line, and the Parent
    /// setter is ignored.
    /// </summary>
    internal class CompositeLine : ProxyLine, INestedSource, IProjectNode, IEntryProvider
    {
        TokenCategory? cachedSource;

        /// <summary>
        /// Records the first and last consecutive segments that share one scope.
        /// </summary>
        class FragmentRun : IPairHolder
        {
            private readonly IHasEnabled owner;
            private readonly ITokenRange first;
            private ITokenRange second;

            public IHasEnabled Owner => owner;
            public ITokenRange First => first;
            public ITokenRange Second { get => second; set => second = value; }
            public FragmentRun(IHasEnabled owner, ITokenRange segment)
            {
                this.owner = owner;
                first = Second = segment;
            }
        }

        struct ScopeEntry
        {
            public ViewLine Line;
            public ISpanBoundary Start, End;
            public ITokenRange Segment;
            public IHasEnabled Scope;
        }

        public override int Count => sourceLines.FirstOrDefault()?.Count ?? 0;
        public override IProjectNode Parent
        {
            get => sourceLines.FirstOrDefault()?.Parent ?? null;
            internal set 
            {
            }
        }

        List<ScopeEntry> entries = new List<ScopeEntry>();
        List<ViewLine> sourceLines = new List<ViewLine>();
        List<ViewLine> children = new List<ViewLine>();

        public IFocusable2 Augmentation { get; set; }

        public override void ClearCache()
        {
            // Both caches are rebuilt lazily: segments by the next GetSegments call, and the
            // category by the next Source read.
            segments = null;
            cachedSource = null;
        }
        public override void ResetHighlight()
        {
            cachedSource = null;
        }


        public override TokenCategory Source
        {
            get
            {
                // The category is the greatest one among the folded lines, by enum order.
                if (!cachedSource.HasValue)
                {
                    TokenCategory r = TokenCategory.None;
                    foreach (var l in children)
                        if (l.Source > r)
                            r = l.Source;
                    cachedSource = r;
                }
                return cachedSource.Value;
            }
        }

        List<ITokenRange> segments;
        List<FragmentRun> disabledRuns;
        /// <summary>
        /// Builds the segment list from entries. Consecutive inserted segments sharing a scope form
        /// a run; a run is recorded in disabledRuns when its scope is disabled at build time. Only
        /// segments that have no scope or whose scope is not enabled are emitted. A source-line
        /// piece copies that line's segments from the first one starting at or after its start
        /// offset, up to one starting at or after its end; e.g. start 5, end 12 over segments at 0,
        /// 5, 9, 12 takes those at 5 and 9.
        /// </summary>
        public override IList<ITokenRange> GetSegments()
        {
            if(segments == null)
            {
                segments = new List<ITokenRange>();
                disabledRuns = null;
                FragmentRun run = null;
                foreach(var p in entries)
                {
                    if(p.Segment != null)
                    {
                        if(p.Scope != run?.Owner)
                        {
                            run = null;
                            if(p.Scope != null)
                            {
                                run = new FragmentRun(p.Scope, p.Segment);
                                if(!p.Scope.Enabled)
                                    (disabledRuns ?? (disabledRuns = new List<FragmentRun>())).Add(run);
                            }
                        }
                        else if (run != null)
                            run.Second = p.Segment;
                        if (run?.Owner.Enabled != true)
                            segments.Add(p.Segment);
                    }
                    else if (p.Line != null)
                    {
                        run = null;

                        int start = p.Start?.Position.CharOffset ?? 0;
                        int end = p.End?.Position.CharOffset ?? int.MaxValue;
                        bool started = false;
                        foreach (var l in p.Line.GetSegments())
                        {
                            var lineSegment = l as LineSegment2;
                            if (lineSegment != null)
                            {
                                if (lineSegment.StartOffset >= start)
                                    started = true;
                                if (lineSegment.StartOffset >= end)
                                    break; //End has been reached
                            }
                            if(started)
                                segments.Add(l);
                        }
                    }
                }
            }
            return segments;
        }

        /// <summary>
        /// True when the location lies on the given logical line inside any of its pieces, bounds
        /// inclusive; a missing start counts as 0 and a missing end as unbounded.
        /// </summary>
        public override bool Matches(ViewLine line, SourceType location)
        {
            foreach (var p in entries)
            {
                if (p.Line == line && location.Line == line.Count)
                {
                    int start = p.Start?.Position.CharOffset ?? -1;
                    if (start < 0)
                        start = 0;
                    int end = p.End?.Position.CharOffset ?? -1;
                    if (end < 0)
                        end = int.MaxValue;

                    if (location.CharOffset >= start && location.CharOffset <= end)
                        return true;
                }
            }
            return false;
        }

        public void AddSourceLine(ViewLine line, ISpanBoundary start, ISpanBoundary end)
        {
            // Consecutive pieces of the same line add only one sourceLines entry, but each piece
            // still gets its own entries record.
            if (line != sourceLines.LastOrDefault())
                sourceLines.Add(line);

            entries.Add(new ScopeEntry() { Line = line, Start = start, End = end });
        }
        public void AddSegment(ITokenRange segment, IHasEnabled scope = null)
        {
            if (segment == null)
                return;
            entries.Add(new ScopeEntry() { Segment = segment, Scope = scope });
        }

        /// <summary>
        /// Exposes the markers of every source line, in source-line order.
        /// </summary>
        public IEnumerable<ISpanBoundary> GetItems()
        {
            return sourceLines.OfType<INestedSource>().SelectMany(x => x.GetItems().EnsureNotNull());
        }

        public IEnumerable<IPairHolder> GetEntries()
        {
            // Null until GetSegments has run and found a disabled run.
            return disabledRuns?.ToArray();
        }

        internal void AddChild(ViewLine line)
        {
            children.Add(line);
        }

        public override IEnumerable<ILineItem> GetItems(bool includeNested)
        {
            // Without nesting, only the first folded line's slot items are reported; these are the
            // augmentation lines placed before this composite.
            if (!includeNested)
                return children?.FirstOrDefault()?.GetItems(false) ?? new ILineItem[0];
            return children.SelectMany(x => x.GetItems(true).EnsureNotNull());
        }
    }
    internal struct TextPosition
    {
        public IProjectNode Owner;
        public int Offset, Column;
        public TextPosition(IProjectNode owner)
        {
            Owner = owner;
            Offset = Column = 0;
        }

        /// <summary>
        /// Negative offset or column marks a position not yet attached; new segments start that
        /// way.
        /// </summary>
        public bool IsAttached => Offset >= 0 && Column >= 0;
        public override string ToString()
        {
            return $"(off={Offset}, col={Column})";
        }
    }
    /// <summary>
    /// Text segment placed at a TextPosition. Length counts characters and Height counts columns,
    /// so EndColumn is StartColumn plus Height. Reading Position throws until the segment has been
    /// attached.
    /// </summary>
    internal abstract class LineSegment2 : ITokenRange, IHasSelection, ICoordinateMap
    {
        public abstract int Length {get;}
        public abstract int Height {get;}
        public abstract LineSegment2 Slice(int start, int length);

        protected readonly EditorDocument document;
        readonly string text;
        public string Text => text;
        public ItemFlags Kind => position.Owner?.Kind ?? ItemFlags.None;

        private IScope selection;
        public IScope Selection 
        {
            get { return selection; }
            set { selection = value; }
        }
        internal AugmentedDocumentView.TextPosition Position { get => position.IsAttached ? position : throw new InvalidOperationException("The element is not attached to a site yet"); set => position = value; }

        AugmentedDocumentView.TextPosition position = new AugmentedDocumentView.TextPosition() {Offset = -1, Column = -1};

        public LineSegment2(EditorDocument document, string text)
        {
            this.document = document;
            // Each segment created against a document increments that document's counter.
            if(this.document != null)
                this.document.createdTokenCount++;
            this.text = text;
        }

        public int StartOffset => Position.Offset;
        public int StartColumn => Position.Column;
        public int EndOffset => StartOffset + Length;
        public int EndColumn => StartColumn + Height;

        /// <summary>
        /// Turns an offset inside this segment into logical coordinates; e.g. a segment starting at
        /// character 10 with offset 2 yields character 12 of its owner's line.
        /// </summary>
        public SourceType Translate(int offset)
        {
            var split = Position.Owner as ViewLine;
            if (split != null)
                return new SourceType(split.Count, StartOffset + offset);
            return SourceType.Invalid;
        }

        internal virtual LineSegment2 Copy() //Clones the node
        {
            // MemberwiseClone gives a shallow copy, so the clone shares the document, text and
            // selection references.
            return (LineSegment2)MemberwiseClone();
        }
    }
    class SegmentLocator : IRangeResolver
    {
        public SegmentLocator(int column)
        {
            this.column = column;
        }
        int column;
        /// <summary>
        /// Picks the first segment whose end column reaches the target. Column-aware segments get
        /// the exact column difference; others are treated as one unit, giving offset 0 exactly at
        /// their start and 1 otherwise. E.g. a non-column segment spanning 4 to 5 with target 5
        /// gives offset 1. Past every segment, the result is the end of the last one.
        /// </summary>
        public EditPosition? Resolve(IProjectNode node)
        {
            var line = node as ViewLine;
            if (line == null)
                return null;

            var segments = line.GetSegments();
            if (segments.Count == 0)
                return new EditPosition(node, null, 0);

            foreach (LineSegment2 l in segments.OfType<LineSegment2>())
                if (l.EndColumn >= column)
                    return (l is IColumnMeta) ? new EditPosition(node, l, column - l.StartColumn) : ((column == l.StartColumn) ? new EditPosition(node, l, 0) : new EditPosition(node, l, 1));

            return new EditPosition(node, segments.LastOrDefault(), segments.LastOrDefault().Length);
        }
    }
    public class EmptyEditContext : IEditContextFocusReason, IEditContext
    {
    }
    /// <summary>
    /// One augmentation session bound to a slot. It tracks whether it changes structure, batches
    /// refreshes inside nested scopes, and keeps disposables and an optional detached document copy
    /// that Dispose releases.
    /// </summary>
    class AugmentationSet : IEditingSession, IDisposable
    {
        private AugmentedDocumentView owner;
        readonly int slot;
        readonly EditorDocument document;
        bool isStructural = false, refreshPending;
        int scopeDepth;
        HashSet<IDisposable> tracked;
        ILayoutProvider layoutProvider;
        EditorDocument detachedCopy;

        public AugmentationSet(AugmentedDocumentView owner, int slot, EditorDocument document)
        {
            this.owner = owner;
            this.slot = slot;
            this.document = document;
        }

        public void Register(int line, ILineItem item)
        {
            // Segment lists add visible lines, so registering one makes this set structural.
            if(item is ISegmentList)
                MarkStructural();
            if(line >= 0)
            {
                // Negative lines are ignored, and lines past the end attach to the sentinel.
                if (line >= owner.logicalLines.Count)
                    owner.sentinel.SetSlot(slot, item);
                else
                    owner.logicalLines[line]?.SetSlot(slot, item);
            }
        }

        public void Register(IPageLoader line, ILineItem item)
        {
            if (line is ViewLine l)
                l.SetSlot(slot, item);
        }

        private void MarkStructural()
        {
            // The owner flag is set only the first time, but every call requests a refresh.
            if(!isStructural)
                owner.hasStructuralAugmentations = true;
            isStructural = true;
            Refresh();
        }

        public void Bind(IEditorController controller, SourceType location, IVisualLine line)
        {
            if(line is IFlagged)
                MarkStructural();
            // Only EditorDocument controllers are supported; the anchor is tracked so Dispose
            // releases it.
            var target = (controller as EditorDocument) ?? throw new Exception("Unsupported document object");
            var anchor = target.CreateAnchorInternal(location, Action2.None, line);
            Track(anchor);
        }

        private void Refresh()
        {
            // While any scope is open, refreshes are deferred and recorded.
            if(scopeDepth != 0)
            {
                refreshPending = true;
                return;
            }
            owner.visibleLines = null;
            owner.RaiseChanged();
        }

        /// <summary>
        /// Scopes nest; closing the outermost one refreshes if a refresh was deferred or requested.
        /// E.g. Scope(false) around registering a segment list still refreshes at the end because
        /// of the pending flag.
        /// </summary>
        public IDisposable Scope(bool refresh = true)
        {
            scopeDepth++;
            return new ActionDisposable(() => 
            {
                var depth = --scopeDepth;
                if(depth == 0 && (refreshPending || refresh))
                {
                    Refresh();
                    refreshPending = false;
                }
            });
        }

        public void Track(IDisposable item)
        {
            (tracked ?? (tracked = new HashSet<IDisposable>())).Add(item);
        }

        /// <summary>
        /// Releases the copy and the slot. Trailing null slots are trimmed, e.g. [A, null, null]
        /// after freeing slot 2 shrinks to [A]. The slot is cleared on every line and on the
        /// sentinel, and tracked items are disposed. The structural flag is then recomputed from
        /// the remaining sets, and the layout provider is cleared only if it is still the one this
        /// set installed.
        /// </summary>
        public void Dispose()
        {
            ActionDisposable.Dispose(ref detachedCopy);
            owner.augmentations[slot] = null;
            for(int count = owner.augmentations.Count - 1; count >= 0 && owner.augmentations[count] == null; count--)
                owner.augmentations.RemoveRange(count, owner.augmentations.Count - count);
            foreach(var line in owner.logicalLines)
                line.ClearSlot(slot);
            owner.sentinel.ClearSlot(slot);
            ActionDisposable.DisposeEnumerable(ref tracked);
            
            owner.hasStructuralAugmentations = owner.augmentations.Any(x => x?.isStructural == true);
            if (owner.Anchor == layoutProvider)
                owner.Anchor = null;
            if(isStructural)
                owner.visibleLines = null;
            owner.RaiseChanged();
        }

        public void Subscribe(ILayoutProvider provider)
        {
            layoutProvider = owner.Anchor = provider;
        }

        public void Dispatch(PathOptions options)
        {
            // Relative clears composite segment caches, Normalized drops the whole projection, and
            // Canonical bumps the style counter read by SegmentHighlightProvider; Changed is
            // raised in every case.
            if ((options & PathOptions.Relative) != 0)
            {
                foreach (var a in owner.visibleLines.EnsureNotNull().OfType<CompositeLine>())
                    a.ClearCache();
            }
            if ((options & PathOptions.Normalized) != 0)
            {
                owner.visibleLines = null;
            }
            if ((options & PathOptions.Canonical) != 0)
                owner.styleGeneration++;

            owner.RaiseChanged();
        }

        public ILoaderHost GetHost()
        {
            // Only one clone per set is allowed; Dispose releases it.
            if (detachedCopy != null)
                throw new Exception("This augmentation set already has an original document copy");
            return (detachedCopy = document.Clone()) as ILoaderHost;
        }

        public void Move(int line, int target)
        {
            // Requires GetHost to have created the detached copy first.
            if (detachedCopy == null)
                throw new InvalidOperationException("Call CreateDetachedDocumentCopy before calling this method.");
            var viewLine = owner.GetLine(line);
            if (viewLine == null)
                throw new IndexOutOfRangeException($"Invalid line index {line} out of {owner.logicalLines.Count}");
            detachedCopy.AttachLineModel(target, viewLine);
        }

        public void Commit()
        {
            // Forces a rebuild and marks the set structural, which also triggers a refresh unless
            // a scope is open.
            owner.visibleLines = null;
            MarkStructural();
        }
    }
    /// <summary>
    /// Keeps categories in two range sets, one keyed by logical index and one by visible index, and
    /// serves whichever matches IsRemapped.
    /// </summary>
    class HighlightProvider : LogicalOverlayAdapter<TokenCategory>, IHighlighter<TokenCategory>
    {
        AugmentedDocumentView owner;
        public HighlightProvider(AugmentedDocumentView owner)
        {
            this.owner = owner;
        }

        RangeSet<TokenCategory> logicalRanges = new RangeSet<TokenCategory>();
        RangeSet<TokenCategory> visibleRanges = new RangeSet<TokenCategory>();
        int generation;
        /// <summary>
        /// A fixed bit is flipped while remapped, so switching modes changes the reported
        /// generation even without edits.
        /// </summary>
        int IHighlighter<TokenCategory>.Generation => generation ^ (owner.IsRemapped ? 0x40000000 : 0);

        public IEnumerable<EnumRange<TokenCategory>> GetHighlightBlocks()
        {
            var src = owner.IsRemapped ? visibleRanges : logicalRanges;
            foreach(var a in src.GetRanges())
                yield return new EnumRange<TokenCategory>(a.Value, a.Start, a.Length);
        }

        /// <summary>
        /// Groups lines with consecutive indices into runs and writes each run with one
        /// ReplaceSegment call; e.g. indices 3, 4, 7 write [3, 2 values] and [7, 1 value]. Lines
        /// with a negative index are skipped. For logical updates it returns how many of those
        /// lines are folded.
        /// </summary>
        static int ApplyLines(IEnumerable<ViewLine> lines, RangeSet<TokenCategory> ranges, bool visible)
        {
            int? start = null;
            List<TokenCategory> values = new List<TokenCategory>();
            int ofs = 0;
            foreach(var line in lines)
            {
                var index = line.GetIndex(visible);
                if(index >= 0)
                {
                    if (!visible && line.GetIndex(true) < 0)
                        ofs++;

                    TokenCategory h = line.Source;
                    if(values.Count == 0)
                    {
                        start = index;
                        values.Add(h);
                    }
                    else if(index == start + values.Count)
                        values.Add(h);
                    else
                    {
                        ranges.ReplaceSegment(start.Value, values.Count, values.ToArray());
                        start = index;
                        values.Clear();
                        values.Add(h);
                    }

                    (line.Proxy as ProxyLine)?.ResetHighlight();
                }
            }
            if(values.Count > 0)
                ranges.ReplaceSegment(start.Value, values.Count, values.ToArray());
            return ofs;
        }

        public void UpdateRanges(IEnumerable<ViewLine> lines)
        {
            // A folded line changes its composite's category, so visible ranges are rebuilt in
            // full; otherwise they are patched by visible index.
            if(ApplyLines(lines, logicalRanges, false) > 0)
            {
                if(owner.visibleLines != null)
                    RebuildRanges(owner.visibleLines);
            }
            else
                ApplyLines(lines, visibleRanges, true);
            generation++;
        }

        internal void OnSourceChanged(SelectionChangedEventArgs2 e)
        {
            if(e.Items == null)
            {
                if(e.IsAdded)
                    InitializeRanges();
            }
            else
            {
                foreach(var l in e.Items)
                {
                    // Only lines whose Count still resolves to themselves are updated.
                    if(e.IsAdded && owner.GetLine(l.Count) == l)
                        logicalRanges.SetValue(l.Count, l.Source);
                }
            }
            generation++;
        }

        internal void OnLinesInserted(SegmentChangedEventArgs e)
        {
            if(owner.GetLine(e.NewItems[0].Count) == e.NewItems[0])
            {
                logicalRanges.ReplaceSegment(e.NewItems[0].Count, e.ItemCount, e.NewItems.ArraySelect(x => x.Source));
                generation++;
            }
        }

        internal void RebuildRanges(VisibleLineList lines)
        {
            // Only non-default categories are stored.
            visibleRanges.SetRanges(Enumerable.Range(0, lines.Count).Select(i => new KeyValuePair<int, TokenCategory>(i, lines[i].Source)).Where(x => x.Value != default(TokenCategory)));
            generation++;
        }

        internal void InitializeRanges()
        {
            logicalRanges.SetRanges(Enumerable.Range(0, owner.logicalLines.Count).Select(ToLinePair).Where(x => x.Value != default(TokenCategory)));
            generation++;
        }

        public void OnLineChanged(ViewLine line)
        {
            visibleRanges.SetValue(line.GetIndexIn(owner), line.Source);
            generation++;
        }

        internal void SetRange(int start, int count, TokenCategory[] values)
        {
            visibleRanges.ReplaceSegment(start, count, values);
            generation++;
        }

        KeyValuePair<int, TokenCategory> ToLinePair(int line)
        {
            return new KeyValuePair<int, TokenCategory>(line, owner.logicalLines[line].Source);
        }
    }
    class OverlayHighlightProvider<T1> : LogicalOverlayAdapter<T1>, IHighlighter<T1> where T1 : struct, Enum
    {
        AugmentedDocumentView owner;
        ILogicalNumberModel<T1> model;
        IEqualityComparer<T1> comparer = EqualityComparer<T1>.Default;

        public OverlayHighlightProvider(AugmentedDocumentView owner, ILogicalNumberModel<T1> model)
        {
            this.owner = owner;
            this.model = model;
        }
        public int Generation => model.Generation;
        public IEnumerable<EnumRange<T1>> GetHighlightBlocks()
        {
            if (!owner.IsRemapped)
                return model.GetHighlightBlocks();
            return GetRemappedBlocks();
        }

        int GetVisibleIndex(int lineIndex)
        {
            var l = owner.GetLine(lineIndex);
            if (l == null)
                return -1;
            if (l.Proxy is ViewLine m)
                return m.GetIndex(true);
            return l.GetIndex(true);
        }
        IEnumerable<EnumRange<T1>> GetRemappedBlocks()
        {
            EnumRange<T1> current = new EnumRange<T1>(default(T1), 0, 0);
            foreach (var block in model.GetHighlightBlocks())
            {
                for (int line = block.Start; line < block.End; line++)
                {
                    var index = GetVisibleIndex(line);
                    if (current.Length != 0 && current.End == index && comparer.Equals(current.Kind, block.Kind))
                        current = new EnumRange<T1>(current.Kind, current.Start, current.Length + 1);
                    else
                    {
                        if (current.Length != 0)
                            yield return current;
                        current = new EnumRange<T1>(block.Kind, index, 1);
                    }
                }
            }
            if (current.Length != 0)
                yield return current;
        }
    }
    /// <summary>
    /// Colours augmentation lines and logical lines that carry a non-default highlight item.
    /// Generation advances its own version whenever the owner's rebuild or style counters have
    /// changed since the last read.
    /// </summary>
    class SegmentHighlightProvider<T1> : LogicalOverlayAdapter<T1>, IHighlighter<T1> where T1 : struct, Enum
    {
        AugmentedDocumentView owner;
        List<ColoredLine> items;
        int version;
        int seenGeneration;
        int itemsGeneration;
        int seenStyleGeneration;
        EqualityComparer<T1> comparer = EqualityComparer<T1>.Default;

        public SegmentHighlightProvider(AugmentedDocumentView owner)
        {
            this.owner = owner;
        }
        public int Generation
        {
            get
            {
                if (owner.generation != seenGeneration || owner.styleGeneration != seenStyleGeneration)
                {
                    ++version; seenGeneration = owner.generation; seenStyleGeneration = owner.styleGeneration;
                }
                return version;
            }
        }

        /// <summary>
        /// Emits runs of consecutive positions with the same kind. Folded lines use their
        /// composite's index, positions before the current run start are skipped, and runs of the
        /// default kind are not emitted.
        /// </summary>
        public IEnumerable<EnumRange<T1>> GetHighlightBlocks()
        {
            RefreshItems();

            T1? current = null;

            int start = -1, end = -1;
            foreach (var node in items)
            {
                var kind = node.Highlight.Key;
                int pos = node.Line.GetIndexIn(owner);
                if (pos < 0)
                    pos = node.Line.Proxy?.GetIndexIn(owner) ?? -1;
                if (pos < 0)
                    continue;
                if (pos < start)
                    continue;
                if (comparer.Equals(kind, current.GetValueOrDefault()) && pos == end)
                    end = pos + 1;
                else
                {
                    if (!comparer.Equals(current.GetValueOrDefault(), default(T1)) && start >= 0)
                        yield return new EnumRange<T1>(current.Value, start, end - start);

                    start = pos;
                    end = pos + 1;
                    current = kind;
                }
            }

            if (!comparer.Equals(current.GetValueOrDefault(), default(T1)))
                yield return new EnumRange<T1>(current.Value, start, end - start);
        }

        private void RefreshItems()
        {
            // Recollected only when the owner has rebuilt since the last collection.
            if (items == null || itemsGeneration != owner.generation)
            {
                items = new List<ColoredLine>();
                foreach (var line in owner.logicalLines)
                {
                    var ext = line.GetItems(false);
                    if (ext == null)
                        continue;
                    foreach (var aug in ext.OfType<ISegmentList>())
                    {
                        foreach (var l in aug.Segments.EnsureNotNull().OfType<ViewLine>())
                        {
                            // Within each augmentation, every line is checked for its own
                            // highlight; the host line's highlight is added afterwards.
                            var highlight = l.GetItems(false)?.OfType<ILineHighlight<T1>>().FirstOrDefault();
                            if (comparer.Equals(highlight?.Key ?? default(T1), default(T1)) == false)
                                items.Add(new ColoredLine(l, highlight));
                        }
                    }

                    var lineHighlight = ext.OfType<ILineHighlight<T1>>().FirstOrDefault();
                    if (comparer.Equals(lineHighlight?.Key ?? default(T1), default(T1)) == false)
                        items.Add(new ColoredLine(line, lineHighlight));
                }
                itemsGeneration = owner.generation;
            }
        }

        public struct ColoredLine
        {
            public ViewLine Line;
            public ILineHighlight<T1> Highlight;
            public ColoredLine(ViewLine line, ILineHighlight<T1> highlight)
            {
                Line = line;
                Highlight = highlight;
            }

            public override string ToString()
            {
                return $"[l={Line.Count},v={Line.GetIndex(true)}]: {Highlight}";
            }
        }
    }
}
