/*
 * Projects a list of logical lines into a list of visible lines. A span covered by a focused
 * marker, or split by token-range markers, is folded into one composite line. Lines supplied by
 * registered augmentation sets are inserted before the line that hosts them. GetVisibleLines
 * builds this projection and caches it in visibleLines; edits, activation changes and augmentation
 * changes either patch that cache in place or set it to null so the next call rebuilds it.
 * Navigation, coordinate conversion and the highlight providers all read through the same
 * projection, using IsRemapped to choose visible or logical indices.
 */
using SourceType = ZalmeZa.Editor.Coordinates.SourceCoordinates;
using System;
using System.Linq;
using System.Collections.Generic;
using MeldeTia.Collections;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

internal partial class AugmentedDocumentView : ILayoutEngine, IPositionMapper, ISyncableView
{
    /// <summary>
    /// Cached projection; null means stale, and GetVisibleLines rebuilds it on demand.
    /// OnItemsRemoved may patch it in place instead.
    /// </summary>
    VisibleLineList visibleLines;
    readonly IIndexedCollection logicalLines;
    readonly IEnumSink<FontStyle2> log;
    readonly ViewCursor cursor;
    bool isActive;
    /// <summary>
    /// Set once any augmentation set adds segment lists or flagged lines; together with isActive it
    /// makes IsRemapped true.
    /// </summary>
    bool hasStructuralAugmentations;
    /// <summary>
    /// Records that a rebuild overwrote VisibleIndex and Proxy on the logical lines, so they must
    /// be restored once remapping turns off.
    /// </summary>
    bool indicesRemapped;
    /// <summary>
    /// Bumped on each rebuild; SegmentHighlightProvider compares against it to know when to
    /// recollect its items.
    /// </summary>
    int generation;
    int styleGeneration;
    HighlightProvider highlights;
    ILayoutProvider layoutProvider;
    public IProgressTracker Layout => cursor;
    /// <summary>
    /// Host for augmentations registered past the last logical line; only its augmentation lines
    /// enter the visible list, never the sentinel itself, whose GetSegments throws.
    /// </summary>
    SentinelLine sentinel = new SentinelLine();
    /// <summary>
    /// Indexed by slot number; disposed sets leave null holes that CreateAugmentation reuses.
    /// </summary>
    List<AugmentationSet> augmentations = new List<AugmentationSet>();
    /// <summary>
    /// Highlight ranges are built only when trackHighlights is true; otherwise highlights stays
    /// null and every highlights?. call below is skipped.
    /// </summary>
    public AugmentedDocumentView(IItemStream source, IEnumSink<FontStyle2> log, bool trackHighlights)
    {
        cursor = new ViewCursor(this);
        logicalLines = source;
        this.log = log;
        source.Added += OnItemsAdded;
        source.Removed += OnItemsRemoved;
        if(trackHighlights)
        {
            highlights = new HighlightProvider(this);
            highlights.InitializeRanges();
        }
    }

    void OnItemsAdded(object sender, SelectionChangedEventArgs2 e)
    {
        // A null item list signals a wholesale change, so the whole projection is dropped;
        // otherwise the structure is kept and only the composite segment caches are cleared, since
        // those are derived from source-line text.
        if(e.Items == null)
            visibleLines = null; //Everything is dirty
        else if(visibleLines != null)
        {
            foreach(var line in e.Items)
                (line.Proxy as ProxyLine)?.ClearCache(); //Invalidate splits if they were edited in-place
        }
        highlights?.OnSourceChanged(e);
    }
    
    /// <summary>
    /// Tries to patch the cached projection in place and falls back to a rebuild whenever it cannot
    /// prove the replaced lines sit unfolded and contiguous in it.
    /// </summary>
    void OnItemsRemoved(object sender, SegmentChangedEventArgs e)
    {
        var prev = visibleLines;
        if(e.IsCancelable) highlights?.OnLinesInserted(e);
        // Both ends of the edit are checked, so focusables whose shown span the edit touches lose
        // focus before the structure is examined.
        NotifyEditsAt(e.Span.Edit.Range.Start);
        NotifyEditsAt(e.Span.NewEnd);
        // The prev comparison catches the cache having been cleared or replaced during the
        // NotifyEditsAt calls; when not remapped the logical list is used directly, so there is
        // nothing to patch.
        if(prev == null || prev != visibleLines || !IsRemapped)
        {
            visibleLines = null;
            return;
        }
        // A one-for-one replacement of the same line leaves the structure intact; only that line's
        // proxy segments and its highlight need refreshing.
        if(e.ItemCount == 1 && e.NewItems.Length == 1 && e.HasSameFirstItem)
        {
            var split = e.NewItems[0].Proxy as ProxyLine;
            if(split != null)
                split.ClearCache();
            highlights?.OnLineChanged(split ?? e.NewItems[0]);
            return;
        }
        // With no old items there is no visible index to anchor an insertion, so rebuild.
        if(e.OldItems.Length == 0) 
        {
            visibleLines = null;
            return;
        }

        // Each old item must be unproxied, present at its own visible index in prev, and follow
        // the previous one; e.g. old items at 5,6,7 whose prev[5..7] are the same objects are
        // patched, while a folded item or a gap forces a rebuild.
        bool failed = false;
        int ofs = e.OldItems[0].GetIndexIn(this);
        int expected = ofs;
        foreach(var l in e.OldItems)
        {
            int index = l.GetIndexIn(this);
            if (l.Proxy == null && index >= 0 && index < prev.Count && prev[index] == l)
            {
                if (index == expected++)
                    continue;
            }
            failed = true;
            break;
        }
        if(!failed)
        {
            prev.ReplaceRange(ofs, e.OldItems.Length, e.NewItems);
            highlights?.SetRange(ofs, e.OldItems.Length, e.NewItems.ArraySelect(x => x.Source));

            // Insertions or removals shift every later line, so visible indices are renumbered
            // from ofs to the end.
            for(int i = ofs; i < prev.Count; i++)
                prev[i].VisibleIndex = i;
            return;
        }

        visibleLines = null;
    }

    /// <summary>
    /// Walks visible lines from the start node's index plus offset in steps of step; a non-line
    /// start begins at the first or last line depending on direction. With clamp, an index past the
    /// range yields the nearest end line once, e.g. 10 lines, index 12, step 1 yields only
    /// visible[9].
    /// </summary>
    public IEnumerable<IProjectNode> Measure(IProjectNode start, int offset, int step, bool clamp)
    {
        // Applies any pending cursor line so scroll state matches the projection about to be read.
        cursor.Reset();
        var visible = GetVisibleLines();

        int index = start is ViewLine ? ((ViewLine)start).GetIndexIn(this) : (step > 0 ? 0 : (visible.Count - 1));
        index = index + offset;

        if(step > 0)
        {
            if (index >= visible.Count && clamp && visible.Count > 0)
                yield return visible.LastOrDefault();
                
            for(int i = index; i < visible.Count; i += step)
                yield return visible[i];
        }
        else
        {
            if (index < 0 && clamp && visible.Count > 0)
                yield return visible[0];

            for(int i = index; i >= 0; i += step)
                yield return visible[i];
        }
    }

    /// <summary>
    /// Same walk as Measure but over the segments of one line, starting at the from segment or at
    /// the end matching direction.
    /// </summary>
    public IEnumerable<IHasSelection> Wrap(IProjectNode node, IHasSelection from, int offset, int direction)
    {
        if (!(node is ViewLine split))
            yield break;

        IList<ITokenRange> segments = split.GetSegments();
        
        int index;
        {
            ITokenRange fromSegment = from as ITokenRange;
            if (fromSegment != null)
                index = segments.IndexOf(fromSegment);
            else
                index = direction > 0 ? 0 : segments.Count - 1;
        }
        index = index + offset;

        if (direction > 0)
        {
            for(int i = index; i < segments.Count; i += direction)
                yield return segments[i];
        }
        else
        {
            for(int i = index; i >= 0; i += direction)
                yield return segments[i];
        }
    }

    /// <summary>
    /// Compares line indices first, then raw offsets when neither position is anchored, then
    /// segment index and offset within the segment.
    /// </summary>
    public int? Distance(EditPosition first, EditPosition second)
    {
        // Called for its side effect of refreshing visible indices before GetIndexIn is read.
        GetVisibleLines();

        ViewLine l1 = first.Line as ViewLine, l2 = second.Line as ViewLine;
        if (l1 == null || l2 == null)
            return null;
        
        if (l1.GetIndexIn(this) != l2.GetIndexIn(this))
            return l1.GetIndexIn(this) - l2.GetIndexIn(this);
        if (first.Anchor == null && second.Anchor == null)
            return first.Offset - second.Offset;
            
        var s1 = l1.GetSegments();
        var s2 = l2.GetSegments();

        LineSegment2 x1 = (first.Anchor as LineSegment2 ?? s1.FirstOrDefault() as LineSegment2), x2 = second.Anchor as LineSegment2 ?? s2.FirstOrDefault() as LineSegment2;
        if (x1 == null || x2 == null)
            return null;
        
        int index1 = s1.IndexOf(x1), index2 = s2.IndexOf(x2);
        var p1 = first.Offset;
        var p2 = second.Offset;

        // An offset of 0 is moved to the end of the previous segment, so "end of A" and "start of
        // B" compare equal; e.g. lengths 3 and 4, B at 0 becomes index 0, offset 3, the same as A
        // at 3.
        while(index1 > 0 && p1 == 0)
            p1 = s1[--index1].Length;
        while(index2 > 0 && p2 == 0)
            p2 = s2[--index2].Length;

        if (index1 != index2)
            return index1 - index2;

        return p1 - p2;
    }

    /// <summary>
    /// Turns a position into a column to search for; column-aware segments add the offset to their
    /// start column, while others snap to their start or end column.
    /// </summary>
    public IRangeResolver Locate(EditPosition position)
    {
        var split = position.Line as ViewLine;
        LineSegment2 x = (position.Anchor as LineSegment2 ?? split?.GetSegments().FirstOrDefault() as LineSegment2);
        if (x == null)
            return new SegmentLocator(0);
        if (x is IColumnMeta)
            return new SegmentLocator(x.StartColumn + position.Offset);    
        return new SegmentLocator((position.Offset > 0) ? x.EndColumn : x.StartColumn);
    }

    /// <summary>
    /// Maps a view position back to a logical line and character; positions in page loaders, on
    /// hidden or collapsed lines, or with no mappable segment get Invalid.
    /// </summary>
    public SourceType ToSource(EditPosition position)
    {
        if((position.Anchor as LineSegment2)?.Position.Owner is IPageLoader)
            return SourceType.Invalid;

        if(position.Line != null && (position.Line.Kind & (ItemFlags.Hidden | ItemFlags.Collapsed)) != 0)
            return SourceType.Invalid;

        if(position.Anchor == null)
        {
            var split = position.Line as ViewLine;
            // An unanchored position on a line maps to the start of its logical line, which Count
            // holds.
            if(split != null)
                return new SourceType(split.Count, 0);
        }

        if(position.Anchor is ICoordinateMap map)
            return map.Translate(position.Offset);

        if(position.Anchor is IHasOutline inlineNode && position.Line != null)
        {
            // Outline segments have no source of their own, so the nearest non-outline mappable
            // neighbour is used: forward when the outline is default, backward otherwise. Wrap
            // with offset equal to direction starts one segment past the anchor.
            int direction = inlineNode.Outline == default ? 1 : -1;
            foreach(var n in Wrap(position.Line, position.Anchor, direction, direction))
            {
                if(n is IHasOutline)
                    continue;
                if(n is ICoordinateMap)
                    return ((ICoordinateMap)n).Translate(position.Offset);
            }
            return SourceType.Invalid;
        }

        return SourceType.Invalid;
    }

    public EditPosition ToPosition(SourceType location)
    {
        // Ensures Proxy links are current, because Lookup on a folded line redirects to its
        // composite line.
        GetVisibleLines();
        if(location.Line < 0 || location.Line >= logicalLines.Count)
            return default(EditPosition);
        var l = logicalLines[location.Line];
        if(l != null)
            return l.Lookup(location.CharOffset);
        return default(EditPosition);
    }

    ViewLine GetLine(int index) 
    {
        if(index >= 0 && index < logicalLines.Count)
        {
            return logicalLines[index];
        }
        return null;
    }

    /// <summary>
    /// Orders by start position, breaking ties by end position.
    /// </summary>
    public static int CompareKeys(IRangePair first, IRangePair second)
    {
        int result = first.Start.Position.CompareTo(second.Start.Position);
        if(result != 0)
            return result;
        return first.End.Position.CompareTo(second.End.Position);
    }

    public void SetActive(bool active)
    {
        // Saves the current line before indices change so the cursor can re-find it after the
        // projection is rebuilt.
        cursor.SaveCurrentLine();

        isActive = active;
        visibleLines = null;
        RaiseChanged();
    }

    void RaiseChanged()
    {
        Changed?.Invoke(this, new FlagsEventArgs(FindOptions.Backwards));
    }

    internal void Invalidate()
    {
        visibleLines = null;
        RaiseChanged();
    }

    bool IsRemapped => isActive || hasStructuralAugmentations;

    /// <summary>
    /// When not remapped, returns the logical list and restores any overwritten indices once.
    /// Otherwise it rebuilds the projection by walking each logical line's markers. A focused
    /// Normal marker opens a composite line that can span several logical lines until the matching
    /// Force marker closes it. Range-source markers split the line into pieces with the marker's
    /// tokens inserted between them.
    /// </summary>
    private IIndexedCollection GetVisibleLines()
    {
        if (!IsRemapped)
        {
            if (indicesRemapped)
            {
                for (int lineNo = logicalLines.Count, i = 0; i < lineNo; i++)
                {
                    logicalLines[i].VisibleIndex = i;
                    logicalLines[i].Proxy = null;
                }
                indicesRemapped = false;
            }
            return logicalLines;
        }

        indicesRemapped = true;
        if (visibleLines == null)
        {
            CompositeLine curSplit = null;
            var lines = new VisibleLineList();
            foreach (var l in logicalLines)
            {
                ISpanBoundary prev = null;
                foreach (var marker in (l as INestedSource)?.GetItems() ?? new ISpanBoundary[0])
                {
                    var start = marker.Behavior as IFocusable2;
                    if (start != null)
                    {
                        if (start.IsFocused)
                        {
                            // A new augmentation opens only when none is already open; a marker
                            // whose end is missing or on this same line is skipped.
                            if (marker.AnchorFlags == Action2.Normal && curSplit?.Augmentation == null)
                            {
                                var endLine = start.End?.Line;
                                if (endLine == null || endLine == l)
                                    continue; //Bad tag usage or we're already at tag end

                                if(curSplit == null)
                                    curSplit = StartCompositeLine(lines, l);
                                curSplit.Augmentation = start;
                                // Adds this line's text up to the augmentation start, then the
                                // focused replacement segment; prev resets so the next piece
                                // begins from the closing marker.
                                curSplit.AddSourceLine(l, prev, start.Start);
                                prev = null;

                                curSplit.AddSegment(start.Focused, null);

                                continue;
                            }
                            else if (marker.AnchorFlags == Action2.Force && marker.Behavior == curSplit?.Augmentation)
                            {
                                // Closing the open augmentation resumes this line's own text from
                                // the focusable's end.
                                curSplit.Augmentation = null;
                                prev = start.End;
                            }
                        }
                    }
                    else if (marker.Behavior is IRangeSource pos)
                    {
                        if (curSplit?.Augmentation == null)
                        {
                            if (curSplit == null)
                                curSplit = StartCompositeLine(lines, l);
                            curSplit.AddSourceLine(l, prev, marker);
                            foreach (var a in pos.GetTokens().EnsureNotNull())
                                curSplit.AddSegment(a, pos.Filter);
                            prev = marker;
                        }
                    }
                }

                // Adds the trailing piece from the last marker to the end of the line.
                if (prev != null && curSplit != null && curSplit.Augmentation == null)
                    curSplit.AddSourceLine(l, prev, null);

                if (curSplit != null)
                {
                    // A folded line reports -1 as its visible index and points at its composite;
                    // the composite stays open into the next logical line only while an
                    // augmentation spans it.
                    l.VisibleIndex = -1;
                    l.Proxy = curSplit;
                    curSplit.AddChild(l);
                    if (curSplit.Augmentation == null)
                        curSplit = null;
                }
                else
                {
                    AppendAugmentationLines(lines, l);
                    l.VisibleIndex = lines.Count;
                    l.Proxy = null;
                    lines.Add(l);
                }
            }

            AppendAugmentationLines(lines, sentinel);

            highlights?.RebuildRanges(lines);
            visibleLines = lines;
            generation++;

            log?.Report(FontStyle2.Overline, $"Rebuilt {lines.Count} visible lines based on {logicalLines.Count} logical lines (generation {generation}).");
        }
        return visibleLines;
    }

    /// <summary>
    /// The host line's augmentation lines are placed before the composite line that shows it.
    /// </summary>
    CompositeLine StartCompositeLine(VisibleLineList lines, ViewLine l)
    {
        AppendAugmentationLines(lines, l);
        var curSplit = new CompositeLine()
        {
            VisibleIndex = lines.Count
        };
        lines.Add(curSplit);
        return curSplit;
    }

    /// <summary>
    /// Each ISegmentList slot item contributes its ViewLine segments as extra visible lines,
    /// numbered as they are appended.
    /// </summary>
    private void AppendAugmentationLines(VisibleLineList lines, ViewLine line)
    {
        var ext = line.GetItems(false);
        if (ext == null)
            return;
        foreach (ISegmentList aug in ext.OfType<ISegmentList>())
            foreach (var l in aug.Segments.EnsureNotNull().OfType<ViewLine>())
            {
                l.VisibleIndex = lines.Count;
                lines.Add(l);
            }
    }

    /// <summary>
    /// When an edit lands on a folded line outside every span its composite shows, every focusable
    /// still open before that location is unfocused.
    /// </summary>
    public void NotifyEditsAt(SourceType location)
    {
        if (!ShouldNotifyAt(location))
            return;
        foreach (var a in FindOpenFocusables(location).EnsureNotNull())
            a.SetFocus(false, new EmptyEditContext());
    }

    bool ShouldNotifyAt(SourceType location)
    {
        if (IsRemapped && location.Line >= 0 && location.Line < logicalLines.Count)
        {
            var line = logicalLines[location.Line];
            var proxy = line?.Proxy as ProxyLine;
            if (proxy != null)
                return !proxy.Matches(line, location);
        }
        return false;
    }

    /// <summary>
    /// Scans logical lines in order, treating Normal markers of focused items as openers and Force
    /// markers as closers, and stops at the first marker at or after the location on its line.
    /// Count serves as the logical line index here. The result is null when the location's line is
    /// never reached.
    /// </summary>
    List<IFocusable2> FindOpenFocusables(SourceType location)
    {
        var open = new List<IFocusable2>();

        foreach (var line in logicalLines)
        {
            var markers = (line is INestedSource x) ? x.GetItems()?.Where(m => m.Behavior is IFocusable2) : null;

            bool sameLine = line.Count == location.Line;
            if (markers != null)
                foreach (var marker in markers)
                {
                    var focusable = (marker.Behavior as IFocusable2);
                    if (focusable?.IsFocused != true)
                        continue;
                    if (sameLine && marker.Position.CharOffset >= location.CharOffset) //Stop right before the specified location as it will be replaced
                        return open;
                    if (marker.AnchorFlags == Action2.Normal)
                        open.Add(focusable);
                    else if (marker.AnchorFlags == Action2.Force)
                    {
                        // A closer normally matches the most recent opener; otherwise it is
                        // removed from wherever it sits.
                        if (open.LastOrDefault() == focusable)
                            open.RemoveAt(open.Count - 1);
                        else
                            open.Remove(focusable);
                    }
                }

            if(sameLine) //Everything after this point will be regenerated anyway
                return open;
        }

        return null;
    }

    public IEditingSession CreateAugmentation(EditorDocument document)
    {
        // The slot index chosen here is also the index into every line's slot array, so reusing a
        // freed slot keeps those arrays short.
        var i = augmentations.IndexOf(x => x == null) ?? augmentations.Count;
        var set = new AugmentationSet(this, i, document);
        if(i == augmentations.Count)
            augmentations.Add(set);
        else
            augmentations[i] = set;
        return set;
    }

    public void NotifyLinesChanged(IEnumerable<AugmentedDocumentView.ViewLine> lines)
    {
        highlights?.UpdateRanges(lines);
    }

    internal static void FinishAugmentation(IEditingSession session)
    {
        // Only sessions created by CreateAugmentation can be finished; anything else throws.
        var set = (session as AugmentationSet) ?? throw new Exception("Unsupported augmentation set");
        set.Commit();
    }

    internal LogicalOverlayAdapter<T1> CreateOverlayHighlights<T1>(ILogicalNumberModel<T1> model) where T1 : struct, Enum
    {
        if (model == null)
            return null;
        return new OverlayHighlightProvider<T1>(this, model);
    }

    internal LogicalOverlayAdapter<T1> CreateSegmentHighlights<T1>() where T1 : struct, Enum
    {
        return new SegmentHighlightProvider<T1>(this);
    }

    public LogicalOverlayAdapter<TokenCategory> HighlightSource => highlights;
    public event EventHandler<FlagsEventArgs> Changed;
    public ILayoutProvider Anchor
    {
        get { return layoutProvider; }
        // Layout consumers are notified whenever the provider changes, including when it is set to
        // null.
        set { layoutProvider = value; RaiseChanged(); }
    }
}
