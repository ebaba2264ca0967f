/*
 * Keeps a list of tokenized DocumentLine objects in step with a TextBuffer and exposes it, with
 * caret and selection tracking, as the model behind an editor view. Text changes arrive through
 * OnEditApplied, which calls ApplyEdit. There the edited lines are retokenized while reusing
 * matching token objects, and trackers on the old lines are moved or detached. The new lines are
 * then spliced into the shared lines list, and later lines are retokenized until the lexer state
 * carried from line to line matches what they already hold. FullRetokenization and Retokenize
 * instead rebuild every line after an indent-size or language change, all under a lock on the
 * lines list and inside a TokenizationScope that finishes pending augmentation sessions when
 * disposed. Line statistics gathered during tokenization feed the indentation guess in
 * GetParameters, and WhitespaceSplitter turns every whitespace character into a token of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using MeldeTia.Tools;

public partial class EditorDocument : NodeBoundObject, IEditorController, IEditorSession, DocumentHost, IDisposable, IEditingHost, ICaretTracker
{
    /// <summary>
    /// The caret and the two selection ends each have a tracker holding both logical coordinates
    /// and a visual position. OnEditApplied maps their logical side through each edit, and
    /// InvalidateCarets forces all three to re-resolve after the line objects change.
    /// </summary>
    private readonly PositionTracker _CaretPosition;
    private readonly PositionTracker _SelectionStart;
    private readonly PositionTracker _SelectionEnd;
    /// <summary>
    /// When set, ApplyEdit checks after every edit that each line's Count equals its index in the
    /// list and throws if any does not.
    /// </summary>
    private readonly bool verifyLineIndices;
    /// <summary>
    /// Incremented by every DocumentLine constructor; ApplyEdit reads it before and after an edit
    /// to log how many line objects the edit created.
    /// </summary>
    private int createdLineCount;
    internal int createdTokenCount;
    private readonly AugmentedDocumentView view;
    private readonly TextBuffer textBuffer;
    /// <summary>
    /// Gates the highlight and mark bookkeeping: ApplyEdit only sets line states and applies
    /// overrides, and OnTextSourceReset only clears highlights, while this is true.
    /// </summary>
    private readonly bool trackLineMarks;
    /// <summary>
    /// Counts lines by indentation style and line ending. It may be null, so every use goes through
    /// a null-conditional call.
    /// </summary>
    private LineStatistics lineStatistics;
    private readonly IParameterStore<EditingParameters> parameterStore;
    private EditingParameters editingParameters;
    private readonly IEnumSink<FontStyle2> logger;
    /// <summary>
    /// The shared line list, locked by every method that changes it and by the lookups GetTokenAt
    /// and GetTokenizationState. Its order must match the buffer's lines, and each line's Count
    /// must equal its index once an edit completes.
    /// </summary>
    private readonly List<DocumentLine> lines;
    private readonly LineCollection lineCollection;
    private readonly List<DocumentLine.IAnchorRef> anchorRefs;
    private List<ITagProvider> tokenizedListeners;
    /// <summary>
    /// Scroll offset seen by the previous UpdateCaretOnScroll call; comparing it with the current
    /// offset tells the scrolling direction.
    /// </summary>
    private double lastScrollPosition;
    private IEditorBehavior language;
    private bool trackingEnabled;
    /// <summary>
    /// Only consulted while trackingEnabled is on. When true, edits re-resolve the caret instead of
    /// mapping it, so the caret can stay at the end of growing text.
    /// </summary>
    private bool followEnd;

    /// <summary>
    /// Incremented once per external edit in OnEditApplied, so a reader can tell whether the text
    /// changed since it last looked.
    /// </summary>
    public int ChangeVersion { get; private set; }

    public ILayoutEngine Model => view;

    /// <summary>
    /// Only the DocumentClone constructor sets this; lines created for a detached editor get
    /// ItemFlags.Four.
    /// </summary>
    public bool IsDetached { get; private set; }

    /// <summary>
    /// Builds a detached copy without retokenizing. The whole text is loaded into a fresh
    /// DocumentClone through an edit tagged with InternalEditSource, which OnEditApplied skips. The
    /// clone's own lines are then discarded and replaced with token-by-token copies of this
    /// document's lines.
    /// </summary>
    internal EditorDocument Clone()
    {
        var clone = new DocumentClone(null);
        clone.TextSource.ResolveCoordinates(new InternalEditSource(), new TextEdit2[] { TextEdit2.ForText(TextExtensions.GetTextInRange(TextSource, TextRange2.Everything), ComparisonKind.Greater) });
        // Each discarded line is detached, which sets its Count to -1; null is passed, so no
        // statistics are updated.
        foreach (var line in clone.lines)
            line.Detach(null);
        clone.lines.Clear();
        foreach (var line in lines)
            clone.lines.Add(line.CloneFor(clone));
        return clone;
    }

    /// <summary>
    /// Unless marks are to be preserved, clears the highlighted flag on every line. Passing null
    /// for the mark leaves IsMarked untouched. Only lines whose state actually flipped are reported
    /// to the view, and Updated is raised once afterwards.
    /// </summary>
    private void OnTextSourceReset(IEditorHost source, bool preserveMarks)
    {
        if (!preserveMarks && trackLineMarks)
        {
            var changedLines = new List<AugmentedDocumentView.ViewLine>();
            lock (lines)
            {
                foreach (var line in lines)
                {
                    bool changed = false;
                    line.SetState(false, null, ref changed);
                    if (changed)
                        changedLines.Add(line);
                }
            }
            view.NotifyLinesChanged(changedLines);
            Updated?.Invoke(this, new FlagsEventArgs(FindOptions.None));
        }
    }

    event EventHandler<CoordinatesChangedEventArgs> ICaretTracker.SelectionChanged
    {
        add { _CaretPosition.Changed += value; }
        remove { _CaretPosition.Changed -= value; }
    }

    public event EventHandler Disposed;

    /// <summary>
    /// The parameter store is disposed first and the Disposed event fires last, after the base
    /// object has been torn down.
    /// </summary>
    public override void Dispose()
    {
        parameterStore?.Dispose();
        base.Dispose();
        Disposed?.Invoke(this, EventArgs.Empty);
    }

    private void OnVisualPositionResolved(PositionTracker sender, EditPosition position)
    {
        Logger?.Report(FontStyle2.Bold, $"resolved [{GetName(sender)}] visual position to: {position}");
    }

    /// <summary>
    /// Shared change handler for all three trackers. Besides logging, it raises Updated, with a
    /// flag telling whether the change source carried SyncFlags.Read.
    /// </summary>
    private void OnVisualCoordinatesChanged(object sender, CoordinatesChangedEventArgs e)
    {
        Logger?.Report(FontStyle2.Bold, $"changed [{GetName(sender)}] {e.Kind} position. New state: {sender}");
        Updated?.Invoke(this, new FlagsEventArgs.BoolFlagsEventArgs((e.Source & SyncFlags.Read) != 0));

        // A caret change of kind On tells the view to treat the caret's logical position as a
        // place where edits happen.
        if (sender == _CaretPosition && e.Kind == ToggleState2.On)
            view.NotifyEditsAt(_CaretPosition.Logical);

        if (sender == _CaretPosition && trackingEnabled)
        {
            var caret = _CaretPosition.Logical;
            if (caret.Valid && caret.Line < textBuffer.Depth - 1)
                followEnd = false;
        }
    }

    /// <summary>
    /// Maps a sender back to the tracker field it came from for log messages, dropping the leading
    /// underscore; any other sender shows as ???.
    /// </summary>
    private string GetName(object sender)
    {
        string name = "???";
        if (sender == _CaretPosition)
            name = nameof(_CaretPosition).TrimStart('_');
        else if (sender == _SelectionStart)
            name = nameof(_SelectionStart).TrimStart('_');
        else if (sender == _SelectionEnd)
            name = nameof(_SelectionEnd).TrimStart('_');
        return name;
    }

    public IEnumSink<FontStyle2> Logger => logger;

    /// <summary>
    /// Rebuilds every line from the text buffer with brand-new DocumentLine objects, tokenizing top
    /// to bottom and threading the lexer state from each line into the next. Each old line at the
    /// same index is detached and replaced. OnAfterEditingParameterChanged calls this when the
    /// indent size changes, because tab widths of whitespace tokens are computed from it.
    /// </summary>
    void FullRetokenization()
    {
        using (var scope = new TokenizationScope(view))
        {
            lock (lines)
            {
                // Pre-sizing to the buffer's line count avoids repeated growth while the list is
                // filled.
                lines.Capacity = textBuffer.Depth;
                IComparable2 state = null;
                // Without a language, a blank request template is used; TokenizeLine then falls
                // back to one token covering the whole line.
                FlaggedToken request = Language?.CreateTokenizationRequestTemplate() ?? new FlaggedToken(null, -1, null, null, TextFlags.None, default(DocumentPath));
                int lineCount = textBuffer.Depth;
                for (int i = 0; i < lineCount; i++)
                {
                    TextLine textLine = textBuffer.GetEntry(i);
                    var line = new DocumentLine(this, i);
                    request.Text = textLine.Text;
                    // The request offset is the line index, read from the freshly constructed
                    // line's Count.
                    request.Offset = line.Count;
                    // A line stores the state entering it, set before TokenizeLine advances state
                    // past this line.
                    line.tokenizationState = state;
                    LexToken[] spans = TokenizeLine(scope, line, ref state, request);
                    // Spans are split where line-altering trackers fall before any tokens are
                    // built; a new line has no trackers, so here the spans come back unchanged.
                    line.SplitTokens(textLine.Text, ref spans);
                    var builder = new TokenBuilder(this, line);
                    foreach (var span in spans)
                        line.Tokens.Add(builder.CreateToken(span.Kind, span.GetText(textLine.Text)));
                    line.Spans = spans;
                    if (i < lines.Count)
                    {
                        lines[i].Detach(lineStatistics);
                        lines[i] = line;
                    }
                    else
                        lines.Add(line);
                    // The last buffer line is tracked with isLastLine set, so its ending is
                    // counted under the separate last-line bit rather than as CRLF or LF.
                    lineStatistics?.Track(line, textLine, i == lineCount - 1);
                }
                // Lines beyond the buffer's new length are detached one by one, then dropped in a
                // single RemoveRange.
                for (int i = lineCount; i < lines.Count; i++)
                    lines[i].Detach(lineStatistics);
                lines.RemoveRange(lineCount, lines.Count - lineCount);
            }
            // The view is told results are ready with no changed-line list, then caret and
            // selection are re-resolved against the new line objects.
            lineCollection.NotifyResultsReady(false, null);
            InvalidateCarets(null);
        }
    }

    /// <summary>
    /// Forces all three trackers to re-resolve. If the caret then has no visual line, it is parked
    /// at offset 0 of the first line, or of none when the list is empty. Updated is raised with the
    /// given arguments, or with plain ones when null is passed.
    /// </summary>
    private void InvalidateCarets(FlagsEventArgs args = null)
    {
        _CaretPosition.Invalidate();
        _SelectionStart.Invalidate();
        _SelectionEnd.Invalidate();
        if (!_CaretPosition.Visual.HasLine)
            _CaretPosition.Visual = new EditPosition(lines.FirstOrDefault(), null, 0);
        if (args == null)
            args = new FlagsEventArgs(FindOptions.None);
        Updated?.Invoke(this, args);
    }

    /// <summary>
    /// Only raises Updated; this method leaves the text and the lines untouched.
    /// </summary>
    void IEditorController.Undo()
    {
        Updated?.Invoke(this, new FlagsEventArgs(FindOptions.None));
    }

    IEditorHost IEditorSession.Document => TextSource;
    ICaretTracker IEditorSession.Caret => this;
    IEditorBehavior IEditorSession.Language => Language;
    event EventHandler<FlagsEventArgs> IEditorSession.Changed { add => Updated += value; remove => Updated -= value; }
    EditPosition IEditorSession.CaretPosition { get => CaretPosition; set => CaretPosition = value; }
    EditRange IEditorSession.SelectionPositions { get => SelectionPositions; set => SelectionPositions = value; }
    ILayoutEngine IEditorSession.Model => Model;
    IEnumSink<FontStyle2> IEditorSession.Logger => Logger;
    LexToken IEditorSession.GetTokenAt(SourceCoordinates position, ClickKind kind) => GetTokenAt(position, kind);
    Padding IEditorSession.GetIndentationStats() => GetIndentationStats();
    void IEditorSession.ConvertWhitespace(Weekday kind, int tabSize) => ConvertWhitespace(kind, tabSize);
    ISpanBoundary IEditorController.CreateAnchor(SourceCoordinates position, Action2 action, IVisualLine line) => CreateAnchor(position, action, line);
    IEditingSession IEditorController.GetLineHandle() => GetLineHandle();
    SourceCoordinates IEditorController.ToSourceCoordinates(EditPosition position) => ToSourceCoordinates(position);
    SourceCoordinates ICaretTracker.CaretPosition { get => CaretCoordinates; set => CaretCoordinates = value; }

    /// <summary>
    /// Retokenizes the existing lines in place, keeping the line objects; the Language setter calls
    /// it. Tokens are rebuilt only for lines whose new spans no longer match their current tokens,
    /// and only those lines are reported to the view.
    /// </summary>
    public void Retokenize()
    {
        var changedLines = new List<AugmentedDocumentView.ViewLine>();
        using (var scope = new TokenizationScope(view))
        {
            lock (lines)
            {
                IComparable2 state = null;
                FlaggedToken request = Language?.CreateTokenizationRequestTemplate() ?? new FlaggedToken(null, -1, null, null, TextFlags.None, default(DocumentPath));
                for (int i = 0; i < lines.Count; i++)
                {
                    DocumentLine line = lines[i];
                    TextLine textLine = textBuffer.GetEntry(i);
                    string text = request.Text = textLine.Text;
                    // A null text means the buffer has fewer lines than the list, and tokenizing
                    // stops there.
                    if (request.Text == null)
                        break;
                    request.Offset = line.Count;
                    line.tokenizationState = state;
                    LexToken[] spans = TokenizeLine(scope, line, ref state, request);
                    line.Spans = spans;
                    line.SplitTokens(text, ref spans);
                    // TokensMatch compares span kinds and texts, and tab widths for whitespace,
                    // against the existing tokens. An unchanged line keeps its token objects and
                    // its statistics.
                    if (!line.TokensMatch(text, spans))
                    {
                        // The line is untracked before its tokens are rebuilt and tracked again
                        // afterwards, so the statistics counters stay balanced.
                        lineStatistics?.Untrack(line);
                        changedLines.Add(line);
                        var builder = new TokenBuilder(this, line);
                        line.Tokens.Clear();
                        foreach (var span in spans)
                            line.Tokens.Add(builder.CreateToken(span.Kind, span.GetText(text)));
                        lineStatistics?.Track(line, textLine, i == lines.Count - 1);
                    }
                }
            }
            lineCollection.NotifyResultsReady(false, changedLines);
            InvalidateCarets(null);
        }
    }

    /// <summary>
    /// Runs the language tokenizer on one line, advancing state, then splits the result so every
    /// whitespace character is its own token. Without a language or tokenizer, or when it returns
    /// null, the whole line becomes one token with a null kind. Example: "ab c" starts as [0,4) and
    /// after splitting becomes [0,2), Space [2,3) and [3,4).
    /// </summary>
    private LexToken[] TokenizeLine(TokenizationScope scope, DocumentLine line, ref IComparable2 state, FlaggedToken request)
    {
        LexToken[] tokens = Language?.Tokenizer?.TokenizeLine(request, ref state)?.ToArray();
        if (tokens == null)
            tokens = new LexToken[] { new LexToken(null, 0, request.Text.Length, request.Text) };

        LexToken[] result = WhitespaceSplitter.SplitTokens(tokens, request.Text).ToArray();
        // Listeners see both the raw and the split tokens and may create anchors through the args;
        // those anchors then replace the line's fixed anchors.
        if (tokenizedListeners != null)
        {
            var args = new LineTokenizedArgs(line, tokens, result);
            foreach (var listener in tokenizedListeners)
                listener.OnLineTokenized(args);

            // When line-altering anchors existed before or exist now, the sessions registered by
            // listeners are queued on the scope. The view is also flagged for invalidation when
            // the scope ends.
            if (line.UpdateAnchors(args.createdAnchors))
            {
                foreach (var session in args.TokenHandles)
                    scope.AddPending(session);
                scope.MarkForFlush();
            }
        }
        return result;
    }

    /// <summary>
    /// Handles a text change from the buffer. Edits tagged with InternalEditSource are skipped.
    /// Every other edit bumps ChangeVersion and goes through ApplyEdit before the caret and
    /// selection are updated.
    /// </summary>
    private void OnEditApplied(object sender, OpenEventArgs e)
    {
        if (e.Document is InternalEditSource)
            return;

        ChangeVersion++;
        ApplyEdit(e.Document, e.Context);
        // While following the end, the caret is re-resolved instead of mapped, so it can land at
        // the new end of the text.
        if (trackingEnabled && followEnd)
            _CaretPosition.Invalidate();
        else
        {
            // Positions that the mapping cannot translate keep their old coordinates.
            SpanMapping mapping = e.Context.GetChange();
            SourceCoordinates mapped;
            if (mapping.TryMap(_CaretPosition.Logical, out mapped))
                _CaretPosition.Logical = mapped;

            // When the source is active, the selection is cleared. Otherwise both selection ends
            // are mapped, but only when both are valid.
            var activatable = e.Document as IActivatable;
            if (activatable != null && activatable.IsActive)
                _SelectionStart.Logical = _SelectionEnd.Logical = SourceCoordinates.Invalid;
            else if (_SelectionStart.Logical.Valid && _SelectionEnd.Logical.Valid)
            {
                if (mapping.TryMap(_SelectionStart.Logical, out mapped))
                    _SelectionStart.Logical = mapped;
                if (mapping.TryMap(_SelectionEnd.Logical, out mapped))
                    _SelectionEnd.Logical = mapped;
            }
        }

        // An empty document, meaning one line with no tokens, turns end-following back on.
        if (trackingEnabled && lines.Count == 1 && lines[0].Tokens.Count == 0)
            followEnd = true;
    }

    /// <summary>
    /// On a state restore, Updated carries FindOptions.WholeWord while end-following is active, and
    /// no flags otherwise.
    /// </summary>
    private void OnDocumentEvent(object sender, DocumentEventArgs e)
    {
        if (e is RestoreStateEventArgs)
        {
            FindOptions options = FindOptions.None;
            if (trackingEnabled && followEnd)
                options |= FindOptions.WholeWord;
            Updated?.Invoke(this, new FlagsEventArgs.ExplicitFlagsEventArgs(options));
        }
    }

    /// <summary>
    /// Applies one translated edit to the line list and returns the edit's new end. The order of
    /// steps matters. New lines are tokenized first, then trackers are moved off the old lines
    /// still in the list, and highlight states are set. The list is spliced, later lines are
    /// retokenized until states converge, and only after the view is notified are the old lines
    /// detached.
    /// </summary>
    private SourceCoordinates ApplyEdit(IEditRequestor source, EditTranslation edit)
    {
        using (var scope = new TokenizationScope(view))
        {
            lock (lines)
            {
                // Lines present both before and after the edit are replaced in place, and the rest
                // are inserted or removed. Example: 3 old lines becoming 5 new ones replaces 3 and
                // inserts 2.
                int commonLineCount = Math.Min(edit.OriginalLineCount, edit.NewLineCount);
                // True when the old range ends on the last line, so the last new line is counted
                // as the document's last line in statistics.
                bool editReachesEnd = edit.OldRange.End.Line == lines.Count - 1;
                Logger?.Report(FontStyle2.Underline, $"Applying edit: {edit}");
                int linesBefore = createdLineCount;
                int tokensBefore = createdTokenCount;
                var newLines = new DocumentLine[edit.NewLineCount];
                // Tokenizing resumes from the state that entered the first edited line.
                IComparable2 state = lines[edit.StartLine].tokenizationState;
                FlaggedToken request = Language?.CreateTokenizationRequestTemplate() ?? new FlaggedToken(null, -1, null, null, TextFlags.None, default(DocumentPath));
                EditTranslation.TextPiece[] pieces = edit.ToTextPieces();

                bool skipLastLine = false;
                // skipLastLine detects that the last new line is an old line carried over whole:
                // no prefix, an empty body, and a suffix starting at column 0 of the old end line
                // and spanning its full length. That line is then left out when states are set
                // below, so the edit does not change its highlight.
                if (trackLineMarks && pieces.Length > 1 && pieces[pieces.Length - 1].Prefix == null)
                {
                    EditTranslation.TextSpan.ExternalSpan body = pieces[pieces.Length - 1].Body;
                    if (body != null && body.Text?.Length == 0)
                    {
                        int last = pieces.Length - 1;
                        if (pieces[last].Suffix?.Position == new SourceCoordinates(edit.OldRange.End.Line, 0))
                        {
                            TextLine suffixLine = textBuffer.GetEntry(pieces[last].Suffix.Position.Line);
                            if (suffixLine.Length == pieces[last].Suffix.Length)
                                skipLastLine = true;
                        }
                    }
                }

                for (int y = 0; y < edit.NewLineCount; y++)
                {
                    EditTranslation.TextPiece piece = pieces[y];
                    string text = piece.Text;
                    // lineState keeps the state entering this line; TokenizeLine advances state,
                    // and lineState is what gets stored on the line.
                    IComparable2 lineState = state;
                    request.Text = text;
                    request.Offset = edit.StartLine + y;
                    LexToken[] spans;
                    DocumentLine line;

                    // The first new line reuses the old first line object, so its existing tokens
                    // can be matched and kept.
                    if (y == 0)
                    {
                        line = newLines[y] = lines[edit.StartLine + y];
                        spans = TokenizeLine(scope, line, ref state, request);
                        lineStatistics?.Untrack(line);
                        var builder = new TokenBuilder(this, line);
                        // The cursor first walks old tokens overlapping the prefix piece. When
                        // they run out and the suffix lies on the same old line, it switches to
                        // the suffix tokens, shifted by piece.EndOffset minus the suffix's old
                        // start. Example: suffix at old char 10 and EndOffset 7 gives shift -3, so
                        // an old token at 12 compares as 9.
                        var cursor = TokenCursor.Create(piece.Prefix, lines, 0);
                        bool usingPrefix = true;
                        var rebuilder = new TokenListRebuilder(line);
                        foreach (var span in spans)
                        {
                            AugmentedDocumentView.LineSegment2 reused = null;
                            string spanText = span.GetText(text);
                            while (true)
                            {
                                AugmentedDocumentView.LineSegment2 candidate = cursor.Current;
                                if (candidate == null && usingPrefix)
                                {
                                    if (piece.Suffix?.Position.Line == edit.StartLine)
                                    {
                                        cursor = TokenCursor.Create(piece.Suffix, lines, piece.EndOffset);
                                        usingPrefix = false;
                                        candidate = cursor.Current;
                                    }
                                }
                                // Searching stops once the next old token, after shifting, begins
                                // past this span's start; older tokens that start before it are
                                // skipped.
                                if (candidate == null || candidate.Position.Offset + cursor.shift > span.Start)
                                    break;
                                // A match re-places the old token at the builder's current
                                // position and reuses it; a non-match is passed over.
                                if (builder.TryMatch(span.Kind, spanText, candidate))
                                {
                                    cursor.Advance();
                                    reused = candidate;
                                    break;
                                }
                                cursor.Advance();
                            }
                            if (reused == null)
                                rebuilder.ApplyToken(builder.CreateToken(span.Kind, spanText), false);
                            else
                                rebuilder.ApplyToken(reused, true);
                        }
                        // Commit splices new and reused tokens into the line's list, keeping the
                        // unchanged prefix and suffix token objects where they are.
                        rebuilder.Commit();
                    }
                    else
                    {
                        // Every later new line is a new object. It inherits highlight and mark
                        // from the old line at the same index, when one exists.
                        line = newLines[y] = new DocumentLine(this, edit.StartLine + y) { Count = edit.StartLine + y };
                        line.CopyStateFrom(DataExtensions.TryGet(lines, edit.StartLine + y));
                        spans = TokenizeLine(scope, line, ref state, request);
                        var builder = new TokenBuilder(this, line);
                        foreach (var span in spans)
                            line.Tokens.Add(builder.CreateToken(span.Kind, span.GetText(text)));
                    }
                    line.tokenizationState = lineState;
                    line.Spans = spans;
                    // Statistics use a TextLine built from the piece's text and newline flag
                    // rather than reading the buffer line.
                    lineStatistics?.Track(line, TextLine.Create(text, piece.HasNewLine), y == edit.NewLineCount - 1 && editReachesEnd);
                }

                // This has to run before the splice, because trackers are read from lines at their
                // old indices and some are moved into the new line objects. The new lines are then
                // split where line-altering trackers landed.
                FreeTokensOnLines(edit, newLines);
                foreach (var line in newLines)
                    line.SplitAtTrackers();

                // Old lines are captured before the splice overwrites them; they go into the view
                // notification and are detached at the end.
                var oldLines = new DocumentLine[edit.OriginalLineCount];
                for (int i = 0; i < edit.OriginalLineCount; i++)
                    oldLines[i] = lines[edit.StartLine + i];

                bool statesChanged = false;
                if (trackLineMarks)
                {
                    // The old highlight and mark bits are attached to the edit, so a listening
                    // source can choose overrides from them.
                    edit.Anchors = new Overrides(new BitSetStruct(oldLines.Select(l => l.IsHighlighted)), new BitSetStruct(oldLines.Select(l => l.IsMarked)));
                    Overrides overrides = (source as ILineEditListener)?.OnLinesEdited(edit) ?? default(Overrides);
                    // Lines from an IDeferredEdit source are marked without being highlighted,
                    // while other edits both highlight and mark every new line. Nothing is set
                    // when the source is read-only.
                    bool userEdit = !(source is IDeferredEdit);
                    if ((source as IReadOnlyView)?.IsReadOnly != true)
                    {
                        for (int i = 0; i < newLines.Length; i++)
                        {
                            if (skipLastLine && i == newLines.Length - 1)
                                break;
                            newLines[i].SetState(userEdit, true, ref statesChanged);
                        }
                    }
                    if (overrides.HasOverride)
                    {
                        for (int i = 0; i < newLines.Length; i++)
                        {
                            // Override bits, when present, win per line; a missing bit keeps the
                            // state set above.
                            bool? highlighted = overrides.Start.HasValue ? overrides.Start.GetValueOrDefault().TryGetBit(i) : null;
                            bool? marked = overrides.End.HasValue ? overrides.End.GetValueOrDefault().TryGetBit(i) : null;
                            newLines[i].SetState(highlighted ?? newLines[i].IsHighlighted, marked ?? newLines[i].IsMarked, ref statesChanged);
                        }
                    }
                }

                for (int i = 0; i < commonLineCount; i++)
                    lines[edit.StartLine + i] = newLines[i];

                if (edit.NewLineCount > edit.OriginalLineCount)
                {
                    lines.InsertRange(edit.StartLine + commonLineCount, new DocumentLine[edit.NewLineCount - edit.OriginalLineCount]);
                    for (int i = 0; i < edit.NewLineCount - commonLineCount; i++)
                        lines[edit.StartLine + commonLineCount + i] = newLines[commonLineCount + i];
                }
                else if (edit.OriginalLineCount > edit.NewLineCount)
                    lines.RemoveRange(edit.StartLine + edit.NewLineCount, edit.OriginalLineCount - edit.NewLineCount);

                // After the splice, lines following the edit get their Count corrected and are
                // retokenized while the carried state differs from what they stored.
                int numReusedLines = RelinkTokensForLineRange(scope, edit, ref state, request);
                if (verifyLineIndices)
                    ValidateLineIndices();

                lineCollection.NotifyEditApplied(source, edit, oldLines, newLines, statesChanged);

                DocumentLine firstNewLine = newLines.FirstOrDefault();
                foreach (var oldLine in oldLines)
                {
                    // The first new line is the reused first old line, so it must not be detached.
                    if (oldLine != firstNewLine)
                        oldLine.Detach(lineStatistics);
                }

                if (Logger != null)
                {
                    string message = $"Applied edit with {createdLineCount - linesBefore} new lines and {createdTokenCount - tokensBefore} new elements";
                    if (numReusedLines > 0)
                        message += $"; ({numReusedLines} lines re-tokenized)";
                    Logger?.Report(FontStyle2.Underline, message);
                }
                return edit.NewEnd;
            }
        }
    }

    public void AddLineTokenizedListener(ITagProvider listener)
    {
        if (tokenizedListeners == null)
            tokenizedListeners = new List<ITagProvider>();
        tokenizedListeners.Add(listener);
    }

    /// <summary>
    /// Moves trackers of the old edited lines into the new lines or detaches them, while the old
    /// lines are still in the list. For a single old line, trackers inside the edited character
    /// range are detached and later ones shift onto the last new line. With several old lines, the
    /// first loses every tracker from the edit start onward and middle lines lose all of theirs.
    /// The last keeps only those after the edit end, moved to the last new line.
    /// </summary>
    void FreeTokensOnLines(EditTranslation edit, DocumentLine[] newLines)
    {
        for (int i = 0; i < edit.OriginalLineCount; i++)
        {
            if (edit.OriginalLineCount == 1)
                lines[edit.StartLine + i].AdjustTrackers(edit.Edit.Range.Start.CharOffset, edit.Edit.Range.End.CharOffset, newLines.Last(), edit.EndCharOffset);
            else if (i == 0)
                lines[edit.StartLine + i].AdjustTrackers(edit.Edit.Range.Start.CharOffset, int.MaxValue, null, -1);
            else if (i == edit.OriginalLineCount - 1)
                lines[edit.StartLine + i].AdjustTrackers(0, edit.Edit.Range.End.CharOffset, newLines.Last(), edit.EndCharOffset);
            else
                lines[edit.StartLine + i].AdjustTrackers(0, int.MaxValue, null, -1);
        }
    }

    /// <summary>
    /// Walks the lines after the edit, resetting each Count to its index and retokenizing while the
    /// state entering a line differs from the one it stored. The loop stops once retokenizing has
    /// converged and a line already has the right Count. If the edit changed the line count, every
    /// later Count is off, so the loop runs to the end. Returns how many lines were retokenized.
    /// </summary>
    int RelinkTokensForLineRange(TokenizationScope scope, EditTranslation edit, ref IComparable2 state, FlaggedToken request)
    {
        bool retokenizing = true;
        int relinkedLines = 0;
        for (int i = edit.StartLine + edit.NewLineCount; i < lines.Count; i++)
        {
            // The check comes before Count is reset, so a line whose index has just shifted is
            // still updated.
            if (lines[i].Count == i && !retokenizing)
                break;

            lines[i].Count = i;
            if (retokenizing)
            {
                if (NodeEquality.AreEqual(lines[i].tokenizationState, state))
                    retokenizing = false;
                else
                {
                    relinkedLines++;
                    lines[i].tokenizationState = state;
                    // A missing buffer line means the list and buffer are out of step, and it is
                    // reported as an exception.
                    request.Text = textBuffer.GetEntry(i).Text ?? throw new Exception($"Failed to get line #{i}");
                    request.Offset = i;
                    LexToken[] spans = TokenizeLine(scope, lines[i], ref state, request);
                    lines[i].Spans = spans;
                    lines[i].SplitTokens(request.Text, ref spans);

                    var builder = new TokenBuilder(this, lines[i]);
                    // Old tokens of this line are matched with no shift, since its whole text
                    // comes from the buffer unchanged.
                    var cursor = new TokenCursor(lines[i], 0, request.Text.Length, 0);
                    // The collector replaces the entire token list at Flush; the reused flag it
                    // receives makes no difference.
                    var collector = new TokenCollector(lines[i]);
                    foreach (var span in spans)
                    {
                        AugmentedDocumentView.LineSegment2 reused = null;
                        string spanText = span.GetText(request.Text);
                        while (true)
                        {
                            AugmentedDocumentView.LineSegment2 candidate = cursor.Current;
                            if (candidate == null || candidate.Position.Offset > span.Start)
                                break;
                            if (builder.TryMatch(span.Kind, spanText, candidate))
                            {
                                cursor.Advance();
                                reused = candidate;
                                break;
                            }
                            cursor.Advance();
                        }
                        if (reused == null)
                            collector.Collect(builder.CreateToken(span.Kind, spanText), false);
                        else
                            collector.Collect(reused, true);
                    }
                    collector.Flush();
                }
            }
        }
        return relinkedLines;
    }

    void ValidateLineIndices()
    {
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Count != i)
                throw new Exception("Mismatching line index");
        }
    }

    /// <summary>
    /// Turns end-following on when the view has scrolled further down and the caller reports a
    /// downward scroll, and off in the opposite case. A mismatched direction leaves it unchanged.
    /// The position is only remembered while tracking is enabled.
    /// </summary>
    public void UpdateCaretOnScroll(bool scrolledDown)
    {
        if (TrackingEnabled)
        {
            double position = Model.Layout.ScrollPosition;
            if (position > lastScrollPosition && scrolledDown)
                followEnd = true;
            else if (position < lastScrollPosition && !scrolledDown)
                followEnd = false;
            lastScrollPosition = position;
        }
    }

    /// <summary>
    /// Returns a default Padding when no statistics are kept.
    /// </summary>
    public Padding GetIndentationStats()
    {
        return lineStatistics?.GetStats() ?? default(Padding);
    }

    /// <summary>
    /// Builds edits that convert indentation or line endings across the whole text, applies them as
    /// one batch, then records the new default in the parameter store. The default Weekday value
    /// does nothing at all.
    /// </summary>
    public void ConvertWhitespace(Weekday kind, int tabSize)
    {
        if (kind == default(Weekday))
            return;

        var edits = new List<TextEdit2>();
        int lastLine = TextSource.Depth - 1;
        // Line-ending conversions skip the last line, because each of their edits replaces the
        // break between a line and the next one.
        if (kind == Weekday.Tuesday || kind == Weekday.Wednesday)
            lastLine--;

        // Lines are visited bottom-up, so the edit list ends up in descending line order.
        for (int line = lastLine; line >= 0; line--)
        {
            TextLine textLine = TextSource.GetEntry(line);
            switch (kind)
            {
                case Weekday.Thursday:
                    editingParameters.ComputeSpacesToTabsConversion(line, textLine.Text, edits);
                    break;
                case Weekday.Friday:
                    editingParameters.ComputeTabsToSpacesConversion(line, textLine.Text, edits);
                    break;
                case Weekday.Tuesday:
                    // Only lines with the other ending are rewritten: the range from the line's
                    // end to the next line's start gets the new terminator.
                    if (!textLine.HasCrLf)
                        edits.Add(new TextEdit2(new TextRange2(new SourceCoordinates(line, textLine.Length), new SourceCoordinates(line + 1, 0)), "\r\n", ComparisonKind.Greater));
                    break;
                case Weekday.Wednesday:
                    if (textLine.HasCrLf)
                        edits.Add(new TextEdit2(new TextRange2(new SourceCoordinates(line, textLine.Length), new SourceCoordinates(line + 1, 0)), "\n", ComparisonKind.Greater));
                    break;
            }
        }

        if (edits.Count > 0)
        {
            // The whole batch is resolved inside the scope returned by Subscribe, which is
            // disposed right after.
            using (TextSource?.Subscribe(null, "Updating layout", true))
            {
                TextSource.ResolveCoordinates(null, edits.ToArray());
            }
        }

        // The stored parameters are updated even when no line needed an edit.
        if (parameterStore != null)
        {
            EditingParameters parameters = parameterStore.Current;
            switch (kind)
            {
                case Weekday.Thursday:
                    parameters.Indentation.InsertTabs = true;
                    break;
                case Weekday.Friday:
                    parameters.Indentation.InsertTabs = false;
                    break;
                case Weekday.Tuesday:
                    parameters.DefaultLineEnding = LineEndingMode.CRLF;
                    break;
                case Weekday.Wednesday:
                    parameters.DefaultLineEnding = LineEndingMode.LF;
                    break;
            }
            parameterStore.Reset(parameters);
        }
    }

    /// <summary>
    /// Returns the state entering the line at index; int.MaxValue selects the last line.
    /// </summary>
    public IComparable2 GetTokenizationState(int index)
    {
        lock (lines)
        {
            DocumentLine line = DataExtensions.TryGet(lines, index);
            if (index == int.MaxValue)
                line = lines.LastOrDefault();
            return line.tokenizationState;
        }
    }

    /// <summary>
    /// Finds the span under a position; int.MaxValue as the line selects the last line. A
    /// CharOffset of -1 asks instead for a token created from the line's entering state, when that
    /// state is an IProvider.
    /// </summary>
    public LexToken GetTokenAt(SourceCoordinates position, ClickKind bias)
    {
        lock (lines)
        {
            DocumentLine line = DataExtensions.TryGet(lines, position.Line);
            if (position.Line == int.MaxValue)
                line = lines.LastOrDefault();

            if (position.CharOffset == -1)
            {
                var provider = line.tokenizationState as IProvider;
                return provider == null ? default(LexToken) : provider.Create();
            }

            LexToken[] spans = line?.Spans;
            if (spans == null)
                return default(LexToken);

            // Example with spans [0,3) and [3,5): offset 2 gives the first span. Offset 3 gives
            // the first under the default bias and the second otherwise. Offset 5 gives the second
            // only under the default bias, and anything later gives a default token.
            foreach (var span in spans)
            {
                if (position.CharOffset < span.End)
                    return span;
                if (position.CharOffset == span.End && bias == default(ClickKind))
                    return span;
            }
            return default(LexToken);
        }
    }

    /// <summary>
    /// Adds a tracker to the line at the position; a line index outside the list yields null.
    /// </summary>
    internal ISpanBoundary CreateAnchorInternal(SourceCoordinates position, Action2 flags, IVisualLine owner)
    {
        return DataExtensions.TryGet(lines, position.Line)?.CreateTracker(position.CharOffset, flags, owner);
    }

    /// <summary>
    /// The public entry refuses IFlagged owners with InvalidOperationException; other owners get a
    /// tracker through CreateAnchorInternal.
    /// </summary>
    public ISpanBoundary CreateAnchor(SourceCoordinates position, Action2 flags, IVisualLine owner = null)
    {
        if (owner is IFlagged)
            throw new InvalidOperationException("Line-altering anchors must be injected via IDocumentAugmentationSet");

        return CreateAnchorInternal(position, flags, owner);
    }

    public IEditingSession GetLineHandle()
    {
        return view.CreateAugmentation(this);
    }

    public EditPosition CaretPosition
    {
        get => _CaretPosition.Visual;
        set => _CaretPosition.Visual = value;
    }

    public EditRange SelectionPositions
    {
        get => new EditRange(_SelectionStart.Visual, _SelectionEnd.Visual);
        // Assigning a range equal to the current one returns early, so the trackers aren't
        // touched.
        set
        {
            if (value.Equals(SelectionPositions))
                return;
            _SelectionStart.Visual = value.Start;
            _SelectionEnd.Visual = value.End;
        }
    }

    public IEditorHost TextSource => textBuffer;

    public ICaretTracker SelectionSource => this;

    public SourceCoordinates CaretCoordinates
    {
        get => _CaretPosition.Logical;
        set => _CaretPosition.Logical = value;
    }

    public void MoveCaret(SourceCoordinates position, SyncFlags flags)
    {
        if ((flags & SyncFlags.Append) != 0)
        {
            if (position.Line < 0)
                position.Line = 0;
            if (position.Line >= TextSource.Depth)
                position.Line = TextSource.Depth - 1;

            string text = TextSource.GetEntry(position.Line).Text;
            if (text == null || position.CharOffset < 0)
                position.CharOffset = 0;
            else if (position.CharOffset > text.Length)
                position.CharOffset = text.Length;
        }
        _CaretPosition.SetLogical(position, flags);
    }

    public TextRange2 Selection
    {
        get => new TextRange2(_SelectionStart.Logical, _SelectionEnd.Logical);
        set
        {
            _SelectionStart.Logical = value.Start;
            _SelectionEnd.Logical = value.End;
        }
    }

    /// <summary>
    /// The selection ends only count when both have a visual line, while the caret always counts.
    /// </summary>
    public bool IsSelectionStable()
    {
        if (_SelectionStart.Visual.HasLine && _SelectionEnd.Visual.HasLine)
        {
            if (_SelectionStart.IsMismatched || _SelectionEnd.IsMismatched)
                return false;
        }
        return !_CaretPosition.IsMismatched;
    }

    public LogicalOverlayAdapter<T> GetDataChannelFor<T>(ILogicalNumberModel<T> key) where T : struct, Enum
    {
        return view.CreateOverlayHighlights<T>(key);
    }

    public LogicalOverlayAdapter<T> GetDataChannel<T>() where T : struct, Enum
    {
        return view.CreateSegmentHighlights<T>();
    }

    /// <summary>
    /// Rebuilds the text from the tokens rather than the buffer, adding each line's terminator from
    /// the buffer except after the last line.
    /// </summary>
    public string GetText()
    {
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            foreach (AugmentedDocumentView.LineSegment2 token in line.Tokens)
                sb.Append(token.Text);

            TextLine textLine = TextSource.GetEntry(line.Count);
            if (line.Count < lines.Count - 1)
                sb.Append(textLine.LineTerminator);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Finds the owning line from the position's line or, failing that, from its anchor token; a
    /// position belonging to another editor gives Invalid. Without an anchor the result is the
    /// start of the line, otherwise the anchor must be able to translate the offset.
    /// </summary>
    public SourceCoordinates ToSourceCoordinates(EditPosition position)
    {
        var line = position.Line as DocumentLine;
        if (line == null)
            line = (position.Anchor as AugmentedDocumentView.LineSegment2)?.Position.Owner as DocumentLine;

        if (line?.Editor != this)
            return SourceCoordinates.Invalid;

        if (position.Anchor == null)
            return new SourceCoordinates(line.Count, 0);

        var map = position.Anchor as ICoordinateMap;
        if (map != null)
            return map.Translate(position.Offset);

        return SourceCoordinates.Invalid;
    }

    /// <summary>
    /// Links a view line model and the document line in both directions; an index outside the list
    /// throws.
    /// </summary>
    internal void AttachLineModel(int index, AugmentedDocumentView.ViewLine model)
    {
        DocumentLine line = DataExtensions.TryGet(lines, index) ?? throw new IndexOutOfRangeException($"Invalid line index {index} out of {lines.Count}");
        line.Parent = model;
        model.Parent = line;
    }

    public IEditorBehavior Language
    {
        get => language;
        set
        {
            // Every assignment, even of the same value, retokenizes the whole document.
            language = value;
            Retokenize();
        }
    }

    /// <summary>
    /// Returns the stored parameters, with InsertTabs guessed from the statistics once Right plus
    /// Bottom reaches 5: tabs win when Right exceeds Bottom. Example: Right 4 and Bottom 2 sum to
    /// 6, so InsertTabs becomes true, while Right 1 and Bottom 2 sum to 3 and leave the stored
    /// setting.
    /// </summary>
    EditingParameters IEditingHost.GetParameters()
    {
        EditingParameters parameters = editingParameters;
        Padding stats = lineStatistics?.GetStats() ?? default(Padding);
        if (stats.Right + stats.Bottom >= 5)
            parameters.Indentation.InsertTabs = stats.Right > stats.Bottom;
        return parameters;
    }

    public bool TrackingEnabled
    {
        get => trackingEnabled;
        // Setting tracking also sets end-following to the same value.
        set => trackingEnabled = followEnd = value;
    }

    public LogicalOverlayAdapter<TokenCategory> LineStyleFeed => view.HighlightSource;

    public event EventHandler Changed;
    public event EventHandler<FlagsEventArgs> Updated;

    /// <summary>
    /// Only an indent-size change triggers a full retokenization, because TokenBuilder computes tab
    /// widths from it; other changes are just stored.
    /// </summary>
    private void OnAfterEditingParameterChanged(IEnumerator2<EditingParameters> store, IndexedValueEventArgs<EditingParameters> e)
    {
        bool needsRetokenization = !(editingParameters.Indentation.IndentSize == e.Value.Indentation.IndentSize);
        editingParameters = e.Value;
        if (needsRetokenization)
            FullRetokenization();
    }

    private void OnViewUpdated(object sender, FlagsEventArgs e)
    {
        InvalidateCarets(e);
    }

    /// <summary>
    /// Read-only view of the shared lines list given to the view layer. NotifyEditApplied raises
    /// Removed with the edit and the old and new lines. NotifyResultsReady raises Added with the
    /// changed lines, or null.
    /// </summary>
    private class LineCollection : IItemStream, IIndexedCollection, IEnumerable<AugmentedDocumentView.ViewLine>
    {
        private List<DocumentLine> lines;

        public LineCollection(List<DocumentLine> lines)
        {
            this.lines = lines;
        }

        public AugmentedDocumentView.ViewLine this[int index] => lines[index];

        public int Count => lines.Count;

        public event EventHandler<SelectionChangedEventArgs2> Added;
        public event EventHandler<SegmentChangedEventArgs> Removed;

        public IEnumerator<AugmentedDocumentView.ViewLine> GetEnumerator()
        {
            foreach (var line in lines)
                yield return line;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return lines.GetEnumerator();
        }

        public void NotifyEditApplied(IEditRequestor source, EditTranslation edit, AugmentedDocumentView.ViewLine[] oldLines, AugmentedDocumentView.ViewLine[] newLines, bool statesChanged)
        {
            var args = new SegmentChangedEventArgs(source, edit, oldLines, newLines, statesChanged);
            Removed?.Invoke(this, args);
        }

        public void NotifyResultsReady(bool completed, List<AugmentedDocumentView.ViewLine> changedLines = null)
        {
            Added?.Invoke(this, new SelectionChangedEventArgs2(changedLines, completed));
        }
    }

    /// <summary>
    /// Marker source used by Clone; OnEditApplied returns early for edits coming from it.
    /// </summary>
    private class InternalEditSource : IEditRequestor
    {
    }

    /// <summary>
    /// Detached copy produced by Clone, built on a new TextBuffer and flagged through IsDetached.
    /// </summary>
    private class DocumentClone : EditorDocument, ILoaderHost
    {
        public DocumentClone(IEnumSink<FontStyle2> logger = null) : base(null, new TextBuffer(null), false, null, logger)
        {
            IsDetached = true;
        }

        /// <summary>
        /// Breaks the two-way links between lines and their view line models before the base
        /// disposal runs.
        /// </summary>
        public override void Dispose()
        {
            foreach (var line in lines)
            {
                var viewLine = line.Parent as AugmentedDocumentView.ViewLine;
                if (viewLine != null)
                {
                    viewLine.Parent = null;
                    line.Parent = null;
                }
            }
            base.Dispose();
        }

        /// <summary>
        /// Builds a ClonedLine copy of the line at index and adds the given flags to it.
        /// </summary>
        public IPageLoader GetLoader(int index, ItemFlags flags = ItemFlags.None)
        {
            IPageLoader loader = ((IRoot)lines[index])?.Build();
            var viewLine = loader as AugmentedDocumentView.ViewLine;
            if (viewLine != null)
                viewLine.AddFlags(flags);
            return loader;
        }
    }

    /// <summary>
    /// Kind objects for whitespace spans; Plain, Tab and Space are compared by reference. Any of
    /// them makes TokenBuilder create a TabSpacingToken.
    /// </summary>
    private class WhitespaceToken : IEditorHost2, ITokenPresentation
    {
        private readonly LayoutFlags flags;

        public LayoutFlags Flags => flags;

        public object PresenterCache { get; set; }

        public object RawValueForColorMapping => null;

        public EditorCommand Category => EditorCommand.Replace;

        public override string ToString()
        {
            return "(whitespace)";
        }

        public static readonly IEditorHost2 Plain = new WhitespaceToken();
        public static readonly IEditorHost2 Tab = new WhitespaceToken();
        public static readonly IEditorHost2 Space = new WhitespaceToken();
    }

    /// <summary>
    /// Works in two passes. Gaps the tokenizer left are first filled with word and whitespace
    /// tokens, then every whitespace character inside any token becomes its own Tab or Space token.
    /// Example: with no tokens over "a  b", the first pass gives a, Plain [1,3) and b, and the
    /// second turns [1,3) into Space [1,2) and Space [2,3).
    /// </summary>
    public static class WhitespaceSplitter
    {
        /// <summary>
        /// Tokens are expected in ascending, non-overlapping order; text before, between and after
        /// them goes to the gap splitter.
        /// </summary>
        private static List<LexToken> SplitIntoWhitespaceAndWordParts(IEnumerable<LexToken> nodes, string text)
        {
            int lastIndex = 0;
            var result = new List<LexToken>();
            foreach (var n in nodes)
            {
                if (lastIndex < n.Start)
                    RecursiveSplitNonWhitespaceTokens(result, text, lastIndex, n.Start);
                result.Add(n);
                lastIndex = n.End;
            }
            if (lastIndex < text.Length)
                RecursiveSplitNonWhitespaceTokens(result, text, lastIndex, text.Length);
            return result;
        }

        /// <summary>
        /// Alternates between a run of non-whitespace, emitted with a null kind, and a run of
        /// whitespace, emitted as Plain, until end is reached.
        /// </summary>
        private static void RecursiveSplitNonWhitespaceTokens(List<LexToken> result, string text, int start, int end)
        {
            int spaceStart;
            for (int index = start; index < end; index = spaceStart)
            {
                int wordStart = index;
                while (wordStart < end && !char.IsWhiteSpace(text[wordStart]))
                    wordStart++;
                if (wordStart > index)
                    result.Add(new LexToken(null, index, wordStart, text));
                spaceStart = wordStart;
                while (spaceStart < end && char.IsWhiteSpace(text[spaceStart]))
                    spaceStart++;
                if (spaceStart > wordStart)
                    result.Add(new LexToken(WhitespaceToken.Plain, wordStart, spaceStart, text));
            }
        }

        /// <summary>
        /// Lazily yields, per token, its non-whitespace pieces with the token's own kind. Each tab
        /// becomes a one-character Tab token, and every other whitespace character a one-character
        /// Space token.
        /// </summary>
        private static IEnumerable<LexToken> RecursiveComputeTabWhitespaceChars(IEnumerable<LexToken> nodes, string text)
        {
            foreach (var n in nodes)
            {
                string tokenText = n.GetText(text);
                int lastIndex = 0;
                for (int index = 0; index < tokenText.Length; index++)
                {
                    if (!char.IsWhiteSpace(tokenText[index]))
                        continue;

                    if (lastIndex < index)
                        yield return n.WithRange(n.Start + lastIndex, n.Start + index, text);

                    if (tokenText[index] == '\t')
                        yield return new LexToken(WhitespaceToken.Tab, n.Start + index, n.Start + index + 1, text);
                    else
                        yield return new LexToken(WhitespaceToken.Space, n.Start + index, n.Start + index + 1, text);

                    lastIndex = index + 1;
                }
                if (lastIndex < tokenText.Length)
                    yield return n.WithRange(n.Start + lastIndex, n.Start + tokenText.Length, text);
            }
        }

        public static IEnumerable<LexToken> SplitTokens(IEnumerable<LexToken> nodes, string text)
        {
            nodes = SplitIntoWhitespaceAndWordParts(nodes, text);
            return RecursiveComputeTabWhitespaceChars(nodes, text);
        }
    }

    /// <summary>
    /// Wraps one batch of tokenization. On dispose it finishes every pending augmentation session,
    /// and invalidates the view only when nothing was pending but a flush was requested.
    /// </summary>
    private class TokenizationScope : IDisposable
    {
        private bool needsInvalidate;
        private readonly AugmentedDocumentView view;
        private HashSet<IEditingSession> pendingSessions = new HashSet<IEditingSession>();

        public TokenizationScope(AugmentedDocumentView view)
        {
            this.view = view;
        }

        public void Dispose()
        {
            foreach (var session in pendingSessions)
                AugmentedDocumentView.FinishAugmentation(session);
            if (pendingSessions.Count == 0 && needsInvalidate)
                view.Invalidate();
        }

        internal void AddPending(IEditingSession session)
        {
            pendingSessions.Add(session);
        }

        public void MarkForFlush()
        {
            needsInvalidate = true;
        }
    }

    /// <summary>
    /// Passed to tokenization listeners for one line. Anchors they resolve or dispatch are created
    /// on that line and collected, so UpdateAnchors can install them afterwards.
    /// </summary>
    private class LineTokenizedArgs : ScanOperation
    {
        private readonly DocumentLine line;

        public IEnumerable<IEditingSession> TokenHandles => handles;

        private HashSet<IEditingSession> handles = new HashSet<IEditingSession>();
        public readonly List<DocumentLine.IAnchorRef> createdAnchors = new List<DocumentLine.IAnchorRef>();

        public LineTokenizedArgs(DocumentLine line, LexToken[] rawTokens, LexToken[] tokens) : base(rawTokens, tokens, line.Count)
        {
            this.line = line;
        }

        public override ISpanBoundary Resolve(int offset, Action2 flags, ISpanProvider provider)
        {
            DocumentLine.IAnchorRef anchor = line.CreateAnchorRef(offset, flags, provider);
            createdAnchors.Add(anchor);
            return anchor;
        }

        /// <summary>
        /// Wraps the given token ranges in a FixedAnnotationSet anchor and remembers a non-null
        /// session for the scope.
        /// </summary>
        public override void Dispatch(int offset, IEditingSession session, params ITokenRange[] tokens)
        {
            DocumentLine.IAnchorRef anchor = line.CreateAnchorRef(offset, Action2.None, new FixedAnnotationSet(tokens));
            createdAnchors.Add(anchor);
            if (session != null)
                handles.Add(session);
        }

        /// <summary>
        /// Serves a fixed set of token ranges; it is IFlagged but reports AltersLine false and
        /// Enabled false.
        /// </summary>
        private class FixedAnnotationSet : ISpanProvider, IVisualLine, IRangeSource, IFlagged, IHasEnabled
        {
            private readonly ITokenRange[] tokens;

            public FixedAnnotationSet(ITokenRange[] tokens)
            {
                this.tokens = tokens;
            }

            public IHasEnabled Filter => this;

            public bool AltersLine => false;

            public bool IsTrailing => false;

            public bool Enabled => false;

            public IEnumerable<ITokenRange> GetTokens()
            {
                return tokens;
            }
        }
    }

    /// <summary>
    /// Walks a line's tokens from index, treating any token that ends after endOffset as the end.
    /// shift is added to a token's old offset to compare it with positions in the new text; a
    /// default cursor has no line and yields null.
    /// </summary>
    private struct TokenCursor
    {
        public readonly DocumentLine line;
        public readonly int shift;
        private int index;
        private readonly int endOffset;

        public TokenCursor(DocumentLine line, int shift, int endOffset, int index)
        {
            this.line = line;
            this.shift = shift;
            this.endOffset = endOffset;
            this.index = index;
        }

        public AugmentedDocumentView.LineSegment2 Current
        {
            get
            {
                AugmentedDocumentView.LineSegment2 token = DataExtensions.TryGet<AugmentedDocumentView.LineSegment2>(line?.Tokens, index);
                if (token?.EndOffset > endOffset)
                    return null;
                return token;
            }
        }

        /// <summary>
        /// Starts at the first token ending after the span's start, bounds the walk at the span's
        /// end, and sets shift to offset minus that start. Example: a span at char 5 of length 4
        /// with offset 2 gives endOffset 9 and shift -3.
        /// </summary>
        public static TokenCursor Create(EditTranslation.TextSpan.PositionedSpan span, List<DocumentLine> lines, int offset)
        {
            int lineIndex = span != null ? span.Position.Line : -1;
            if (lineIndex < 0 || lineIndex >= lines.Count)
                return default(TokenCursor);

            DocumentLine line = lines[lineIndex];
            int index = 0;
            while (index < line.Tokens.Count && line.Tokens[index].EndOffset <= span.Position.CharOffset)
                index++;

            return new TokenCursor(line, offset - span.Position.CharOffset, span.Position.CharOffset + span.Length, index);
        }

        public void Advance()
        {
            index++;
        }
    }

    /// <summary>
    /// Rewrites a reused line's token list in place from the tokens ApplyToken receives in order.
    /// Tokens identical to the list's start are kept as the prefix. New tokens are then gathered as
    /// replacements until a reused one appears, and reused tokens following on from their old
    /// position form the kept suffix. Everything else is appended.
    /// </summary>
    private struct TokenListRebuilder
    {
        public DocumentLine line;
        private int prefixCount;
        private AugmentedDocumentView.LineSegment2 firstReplacement;
        private List<AugmentedDocumentView.LineSegment2> replacements;
        private List<AugmentedDocumentView.LineSegment2> appended;
        private RebuildPhase phase;
        private int suffixStart;
        private int suffixCount;

        public TokenListRebuilder(DocumentLine line)
        {
            this.line = line;
            prefixCount = 0;
            firstReplacement = null;
            replacements = appended = null;
            phase = RebuildPhase.Matching;
            suffixStart = -1;
            suffixCount = 0;
        }

        /// <summary>
        /// Example: old [A,B,C,D] receiving A, new X, C, D. A extends the prefix to 1, X becomes
        /// the first replacement, C is found at index 2 and starts the suffix, and D extends it to
        /// 2. Commit then writes X over B, giving [A,X,C,D].
        /// </summary>
        public void ApplyToken(AugmentedDocumentView.LineSegment2 token, bool reused)
        {
            if (phase == RebuildPhase.Matching)
            {
                if (prefixCount < line.Tokens.Count && ReferenceEquals(token, line.Tokens[prefixCount]))
                {
                    prefixCount++;
                    return;
                }
                phase = RebuildPhase.Replacing;
            }

            if (phase == RebuildPhase.Replacing)
            {
                if (!reused)
                {
                    if (firstReplacement == null)
                    {
                        firstReplacement = token;
                        return;
                    }
                    if (replacements == null)
                        replacements = new List<AugmentedDocumentView.LineSegment2>();
                    replacements.Add(token);
                    return;
                }
                phase = RebuildPhase.Suffix;
            }

            if (phase == RebuildPhase.Suffix)
            {
                if (reused)
                {
                    if (suffixStart < 0)
                    {
                        for (int i = prefixCount; i < line.Tokens.Count; i++)
                        {
                            if (ReferenceEquals(line.Tokens[i], token))
                            {
                                suffixStart = i;
                                break;
                            }
                        }
                    }
                    if (suffixStart >= 0 && suffixStart + suffixCount < line.Tokens.Count && ReferenceEquals(token, line.Tokens[suffixStart + suffixCount]))
                    {
                        suffixCount++;
                        return;
                    }
                }
                else
                    phase = RebuildPhase.Done;
            }

            if (appended == null)
                appended = new List<AugmentedDocumentView.LineSegment2>();
            appended.Add(token);
        }

        /// <summary>
        /// Resizes the gap between prefix and suffix to the replacement count and fills it, drops
        /// old tokens after the kept suffix, and appends the rest. When no suffix was found, the
        /// gap runs to the end of the list.
        /// </summary>
        public void Commit()
        {
            int replacementCount = replacements?.Count ?? 0;
            if (firstReplacement != null)
                replacementCount++;

            if (suffixStart < 0)
            {
                suffixStart = line.Tokens.Count;
                suffixCount = 0;
            }

            int removedCount = suffixStart - prefixCount;
            if (replacementCount > removedCount)
                line.Tokens.InsertRange(prefixCount, new AugmentedDocumentView.LineSegment2[replacementCount - removedCount]);
            else if (replacementCount < removedCount)
                line.Tokens.RemoveRange(prefixCount, removedCount - replacementCount);

            for (int i = 0; i < replacementCount; i++)
            {
                if (i == 0)
                    line.Tokens[prefixCount + i] = firstReplacement;
                else
                    line.Tokens[prefixCount + i] = replacements[i - 1];
            }

            // tailCount is what remains after the prefix and replacements, and anything beyond the
            // kept suffix is removed. A tail shorter than suffixCount throws.
            int tailCount = line.Tokens.Count - (prefixCount + replacementCount);
            if (tailCount > suffixCount)
            {
                int extra = tailCount - suffixCount;
                line.Tokens.RemoveRange(line.Tokens.Count - extra, extra);
            }
            else if (tailCount < suffixCount)
                throw new Exception("Too many elements reused in second chunk");

            if (appended != null)
                line.Tokens.AddRange(appended);
        }

        private enum RebuildPhase
        {
            Matching = 0,
            Replacing = 1,
            Suffix = 2,
            Done = 3,
        }
    }

    /// <summary>
    /// Gathers a line's tokens and replaces the whole list at Flush; the reused flag is accepted
    /// but not used.
    /// </summary>
    private struct TokenCollector
    {
        private List<AugmentedDocumentView.LineSegment2> tokens;
        public DocumentLine line;

        public TokenCollector(DocumentLine line)
        {
            this.line = line;
            tokens = new List<AugmentedDocumentView.LineSegment2>();
        }

        public void Collect(AugmentedDocumentView.LineSegment2 token, bool reused)
        {
            tokens.Add(token);
        }

        public void Flush()
        {
            line.Tokens.Clear();
            line.Tokens.AddRange(tokens);
        }
    }

    /// <summary>
    /// Token for non-whitespace text: its length in characters and its column width are both the
    /// text length.
    /// </summary>
    private class TextToken : AugmentedDocumentView.LineSegment2, IColumnMeta, ITokenRange, IHasSelection
    {
        private readonly IEditorHost2 kind;

        public IEditorHost2 Kind => kind;

        public TextToken(EditorDocument document, IEditorHost2 kind, string text) : base(document, text)
        {
            this.kind = kind;
        }

        public override int Length => Text.Length;

        public override int Height => Text.Length;

        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// Returns null unless start lies inside the text and end lies between start and the text
        /// length. The slice keeps the kind, and its offset and column move by start.
        /// </summary>
        public override AugmentedDocumentView.LineSegment2 Slice(int start, int end)
        {
            if (start < 0 || start >= Text.Length || end < start || end > Text.Length)
                return null;

            AugmentedDocumentView.TextPosition position = Position;
            position.Offset += start;
            position.Column += start;
            return new TextToken(document, Kind, Text.Substring(start, end - start)) { Position = position };
        }
    }

    /// <summary>
    /// A single whitespace character. It covers one offset but takes TabWidth columns, or 1 when no
    /// width was set, and it cannot be sliced.
    /// </summary>
    private class TabSpacingToken : AugmentedDocumentView.LineSegment2, ITabWidth, ITokenRange, IHasSelection
    {
        private readonly int? tabWidth;

        public int? TabWidth => tabWidth;

        public TabSpacingToken(EditorDocument document, string text, int? tabWidth = null) : base(document, text)
        {
            this.tabWidth = tabWidth;
        }

        public override int Length => 1;

        public override int Height => TabWidth.GetValueOrDefault(1);

        public override string ToString()
        {
            return "<whitespace>";
        }

        public override AugmentedDocumentView.LineSegment2 Slice(int start, int end)
        {
            return null;
        }
    }

    /// <summary>
    /// Lays tokens out left to right on a line. Each one is stamped with the current position,
    /// which then advances the column by its Height and the offset by its Length. Tab widths depend
    /// on the column reached, so tokens must be placed in order.
    /// </summary>
    private struct TokenBuilder
    {
        public readonly EditorDocument owner;
        public readonly int indentSize;
        public AugmentedDocumentView.TextPosition position;

        public TokenBuilder(EditorDocument owner, DocumentLine line)
        {
            this.owner = owner;
            // The indent size is read once, so a builder never sees later parameter changes.
            indentSize = owner.editingParameters.Indentation.IndentSize;
            position = new AugmentedDocumentView.TextPosition(line);
        }

        public AugmentedDocumentView.LineSegment2 CreateToken(IEditorHost2 kind, string text)
        {
            AugmentedDocumentView.LineSegment2 token = NewToken(kind, text);
            Place(token);
            return token;
        }

        private void Place(AugmentedDocumentView.LineSegment2 token)
        {
            token.Position = position;
            position.Column += token.Height;
            position.Offset += token.Length;
        }

        /// <summary>
        /// A matching old token is moved to the current position, so reusing it also relocates it
        /// to where it now sits.
        /// </summary>
        public bool TryMatch(IEditorHost2 kind, string text, AugmentedDocumentView.LineSegment2 token)
        {
            if (!Matches(kind, text, token))
                return false;
            Place(token);
            return true;
        }

        /// <summary>
        /// Whitespace matches a TabSpacingToken whose width equals the one computed at the current
        /// column, and text matches a TextToken of the same kind and text. A tab that moved to a
        /// column with a different distance to the next tab stop is not reused.
        /// </summary>
        private bool Matches(IEditorHost2 kind, string text, AugmentedDocumentView.LineSegment2 token)
        {
            if (kind is WhitespaceToken)
            {
                int? tabWidth = null;
                if (kind == WhitespaceToken.Tab && indentSize > 0)
                    tabWidth = IndentUtils.GetPaddingToTabStop(position.Column, indentSize);

                var whitespace = token as TabSpacingToken;
                if (whitespace != null && whitespace.TabWidth == tabWidth)
                    return true;
            }
            else
            {
                var textToken = token as TextToken;
                if (textToken != null && textToken.Kind == kind && textToken.Text == text)
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            return position.ToString();
        }

        /// <summary>
        /// Tabs get a width only when the indent size is positive; spaces and plain whitespace get
        /// none, which makes their width 1.
        /// </summary>
        private AugmentedDocumentView.LineSegment2 NewToken(IEditorHost2 kind, string text)
        {
            if (kind is WhitespaceToken)
            {
                int? tabWidth = null;
                if (kind == WhitespaceToken.Tab && indentSize > 0)
                    tabWidth = IndentUtils.GetPaddingToTabStop(position.Column, indentSize);
                return new TabSpacingToken(owner, text, tabWidth);
            }
            return new TextToken(owner, kind, text);
        }
    }

    private partial class DocumentLine : AugmentedDocumentView.ViewLine, IProjectNode, INestedSource, IRoot
    {
        /// <summary>
        /// Editor is the owning document. The line's Count holds its index in the lines list, or -1
        /// after Detach, and tokenizationState is the lexer state entering the line.
        /// </summary>
        public readonly EditorDocument Editor;
        public IComparable2 tokenizationState;
        /// <summary>
        /// Kept sorted by character offset by InsertTracker, and null while the line has none.
        /// </summary>
        private List<TrackingAnchor> trackers;
        /// <summary>
        /// Fixed anchors sorted by offset, installed by UpdateAnchors after the line is tokenized.
        /// </summary>
        private FixedAnchor[] fixedAnchors;

        public bool IsHighlighted { get; private set; }

        public bool IsMarked { get; private set; }

        /// <summary>
        /// Sets changed only when a flag really flips, and never resets it, so callers can
        /// accumulate over many lines. A null mark leaves IsMarked untouched.
        /// </summary>
        public void SetState(bool highlighted, bool? marked, ref bool changed)
        {
            if (highlighted != IsHighlighted)
            {
                IsHighlighted = highlighted;
                changed = true;
            }
            if (marked.HasValue && marked != IsMarked)
            {
                IsMarked = marked.Value;
                changed = true;
            }
        }

        public override IList<ITokenRange> GetSegments()
        {
            return Tokens;
        }

        public LexToken[] Spans { get; internal set; }

        /// <summary>
        /// Highlighted takes priority over marked when choosing the category.
        /// </summary>
        public override TokenCategory Source
        {
            get
            {
                if (IsHighlighted)
                    return TokenCategory.Comment;
                if (IsMarked)
                    return TokenCategory.Keyword;
                return TokenCategory.None;
            }
        }

        public bool HasTrackers => !DataExtensions.IsNullOrEmpty(trackers);

        public readonly TokenList2 Tokens = new TokenList2();

        /// <summary>
        /// Counts itself in the owner's createdLineCount; lines of a detached editor get
        /// ItemFlags.Four.
        /// </summary>
        public DocumentLine(EditorDocument editor, int index)
        {
            Editor = editor;
            if (Editor != null)
                Editor.createdLineCount++;
            Count = index;
            if (editor.IsDetached)
                AddFlags(ItemFlags.Four);
        }

        private List<AugmentedDocumentView.LineSegment2> TokenList => Tokens;

        public override string ToString()
        {
            return $"#(l={Count + 1},v={VisibleIndex}): " + string.Join("", TokenList.Select(t => t.Text ?? "").ToArray()) + (trackers == null ? "" : $"+ {trackers.Count} trackers");
        }

        /// <summary>
        /// True only when the counts agree and every span matches its token in order; matched
        /// tokens are re-placed along the way.
        /// </summary>
        public bool TokensMatch(string text, LexToken[] spans)
        {
            if (spans.Length != Tokens.Count)
                return false;

            var builder = new TokenBuilder(Editor, this);
            for (int i = 0; i < spans.Length; i++)
            {
                if (!builder.TryMatch(spans[i].Kind, spans[i].GetText(text), Tokens[i]))
                    return false;
            }
            return true;
        }

        internal int LineFlags { get; set; }

        /// <summary>
        /// A tracker whose owner alters the line also splits the tokens at its offset straight
        /// away.
        /// </summary>
        public ISpanBoundary CreateTracker(int offset, Action2 flags, IVisualLine owner)
        {
            var tracker = new TrackingAnchor(this, offset, owner, flags);
            InsertTracker(tracker);
            if ((owner as IFlagged)?.AltersLine ?? false)
                SplitAtTrackers();
            return tracker;
        }

        /// <summary>
        /// Inserts before the first tracker with a larger offset, so trackers at equal offsets keep
        /// their creation order.
        /// </summary>
        private void InsertTracker(TrackingAnchor tracker)
        {
            int offset = tracker.Offset;
            if (trackers == null)
                trackers = new List<TrackingAnchor>();

            for (int i = 0; i < trackers.Count; i++)
            {
                if (trackers[i].Position.CharOffset > offset)
                {
                    trackers.Insert(i, tracker);
                    return;
                }
            }
            trackers.Add(tracker);
        }

        private void RemoveTracker(TrackingAnchor tracker)
        {
            if (trackers == null || tracker == null)
                return;

            int index = trackers.IndexOf(tracker);
            if (index >= 0)
                trackers.RemoveAt(index);
        }

        /// <summary>
        /// Untracks the line from the statistics and sets Count to -1.
        /// </summary>
        internal void Detach(LineStatistics statistics)
        {
            statistics?.Untrack(this);
            Count = -1;
        }

        /// <summary>
        /// Returns trackers and fixed anchors together in offset order, either list alone, or null
        /// when neither exists.
        /// </summary>
        public IEnumerable<ISpanBoundary> GetItems()
        {
            if (trackers != null && fixedAnchors != null)
                return EnumerateAnchors();
            if (trackers != null)
                return trackers.ToArray();
            return fixedAnchors?.ToArray();
        }

        /// <summary>
        /// Merges the two sorted lists; on equal offsets the fixed anchor comes first.
        /// </summary>
        private IEnumerable<ISpanBoundary> EnumerateAnchors()
        {
            int trackerIndex = 0, fixedIndex = 0;
            while (trackerIndex < trackers.Count || fixedIndex < fixedAnchors.Length)
            {
                if (trackerIndex < trackers.Count && (fixedIndex >= fixedAnchors.Length || trackers[trackerIndex].Offset < fixedAnchors[fixedIndex].Offset))
                    yield return trackers[trackerIndex++];
                else
                    yield return fixedAnchors[fixedIndex++];
            }
        }

        /// <summary>
        /// Detaches trackers with offsets in [start, end) and moves those at or after end to
        /// target, shifted by newEnd minus end. A null target detaches everything from start
        /// onward. Start 0 with end int.MaxValue detaches all of them and drops the list.
        /// </summary>
        public void AdjustTrackers(int start, int end, DocumentLine target, int newEnd)
        {
            if (trackers == null)
                return;

            if (start == 0 && end == int.MaxValue)
            {
                foreach (var tracker in trackers)
                    tracker.Detach();
                trackers = null;
                return;
            }

            if (target == null)
                end = int.MaxValue;

            int first = 0;
            while (first < trackers.Count && trackers[first].Offset < start)
                first++;
            if (first >= trackers.Count)
                return;

            int next = first;
            while (next < trackers.Count && trackers[next].Offset < end)
                trackers[next++].Detach();

            // When the target is this line, the survivors stay in the list and only shift.
            if (target == this)
            {
                trackers.RemoveRange(first, next - first);
                while (first < trackers.Count)
                    trackers[first++].Shift(target, newEnd - end);
                return;
            }

            // Otherwise each survivor is shifted onto the target and inserted there in order, then
            // detached and moved trackers are cut from this list.
            while (next < trackers.Count)
            {
                TrackingAnchor tracker = trackers[next++];
                tracker.Shift(target, newEnd - end);
                target?.InsertTracker(tracker);
            }
            trackers.RemoveRange(first, trackers.Count - first);
        }

        /// <summary>
        /// Copies the tokens into a new line of another editor with the same index; trackers and
        /// highlight states are not copied.
        /// </summary>
        public DocumentLine CloneFor(EditorDocument editor)
        {
            var clone = new DocumentLine(editor, Count);
            CopyTokensTo(clone);
            return clone;
        }

        /// <summary>
        /// Returns a ClonedLine with the same index, the same spans and copied tokens.
        /// </summary>
        IPageLoader IRoot.Build()
        {
            var clone = new ClonedLine(Editor, Count) { Spans = Spans };
            CopyTokensTo(clone);
            return clone;
        }

        /// <summary>
        /// Each token copy drops its selection and is re-owned by the target line.
        /// </summary>
        private void CopyTokensTo(DocumentLine target)
        {
            foreach (AugmentedDocumentView.LineSegment2 token in Tokens)
            {
                AugmentedDocumentView.LineSegment2 copy = token.Copy();
                copy.Selection = null;
                AugmentedDocumentView.TextPosition position = copy.Position;
                position.Owner = target;
                copy.Position = position;
                target.Tokens.Add(copy);
            }
        }

        /// <summary>
        /// Splits any token that a line-altering tracker falls strictly inside into head and tail;
        /// only IFlagged trackers count. When either slice is null, the token is left whole.
        /// </summary>
        internal void SplitAtTrackers()
        {
            if (trackers == null)
                return;

            int t = 0;
            for (int i = 0; i < Tokens.Count; i++)
            {
                AugmentedDocumentView.LineSegment2 token = Tokens[i];
                for (; t < trackers.Count; t++)
                {
                    if (trackers[t].Behavior is IFlagged && trackers[t].Offset > token.StartOffset)
                        break;
                }
                if (t >= trackers.Count)
                    break;

                if (trackers[t].Offset < token.EndOffset)
                {
                    AugmentedDocumentView.LineSegment2 head = token.Slice(0, trackers[t].Offset - token.StartOffset);
                    AugmentedDocumentView.LineSegment2 tail = token.Slice(trackers[t].Offset - token.StartOffset, token.Length);
                    List<AugmentedDocumentView.LineSegment2> tokens = Tokens;
                    if (head != null && tail != null)
                    {
                        tokens[i] = head;
                        tokens.Insert(++i, tail);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the SplitAtTrackers rule to spans before tokens exist, copying the array only
        /// once a split is needed. Example: span [2,8) with a line-altering tracker at 5 becomes
        /// [2,5) and [5,8).
        /// </summary>
        internal void SplitTokens(string text, ref LexToken[] spans)
        {
            if (trackers == null)
                return;

            List<LexToken> result = null;
            int t = 0;
            int i = 0;
            for (; i < spans.Length; i++)
            {
                LexToken span = spans[i];
                for (; t < trackers.Count; t++)
                {
                    if (trackers[t].Behavior is IFlagged && trackers[t].Offset > span.Start)
                        break;
                }
                if (t >= trackers.Count)
                    break;

                if (trackers[t].Offset < span.End)
                {
                    if (result == null)
                    {
                        result = new List<LexToken>(i);
                        result.AddRange(spans.Take(i));
                    }
                    result.Add(span.WithRange(span.Start, trackers[t].Offset, text));
                    result.Add(span.WithRange(trackers[t].Offset, span.End, text));
                }
                else
                    result?.Add(span);
            }

            if (result != null)
            {
                for (int j = i; j < spans.Length; j++)
                    result.Add(spans[j]);
                spans = result.ToArray();
            }
        }

        /// <summary>
        /// A null source leaves the states as they are.
        /// </summary>
        public void CopyStateFrom(DocumentLine other)
        {
            if (other == null)
                return;
            IsHighlighted = other.IsHighlighted;
            IsMarked = other.IsMarked;
        }

        /// <summary>
        /// Installs the FixedAnchor entries of anchors sorted by offset, or clears them for an
        /// empty list. Returns whether line-altering anchors were present before or are present
        /// now.
        /// </summary>
        public bool UpdateAnchors(List<IAnchorRef> anchors)
        {
            bool hadLineAlteringAnchors = fixedAnchors != null && fixedAnchors.Any(a => a?.Behavior is IFlagged);

            if (DataExtensions.IsNullOrEmpty(anchors))
                fixedAnchors = null;
            else
                fixedAnchors = anchors.OfType<FixedAnchor>().OrderBy(a => a.Offset).ToArray();

            bool hasLineAlteringAnchors = anchors.Any(a => a?.Behavior is IFlagged);
            return hadLineAlteringAnchors | hasLineAlteringAnchors;
        }

        internal IAnchorRef CreateAnchorRef(int offset, Action2 flags, ISpanProvider provider)
        {
            return new FixedAnchor(this, offset, provider, flags);
        }

        /// <summary>
        /// Exposes the token list as IList&lt;ITokenRange&gt; for the view. Through that interface
        /// it is read-only apart from lookups, and IndexOf compares by reference.
        /// </summary>
        public class TokenList2 : List<AugmentedDocumentView.LineSegment2>, IList<ITokenRange>
        {
            ITokenRange IList<ITokenRange>.this[int index]
            {
                get => this[index];
                set => throw new NotSupportedException();
            }

            int ICollection<ITokenRange>.Count => Count;

            bool ICollection<ITokenRange>.IsReadOnly => false;

            int IList<ITokenRange>.IndexOf(ITokenRange item)
            {
                for (int i = 0; i < Count; i++)
                {
                    if (ReferenceEquals(this[i], item))
                        return i;
                }
                return -1;
            }

            public void Insert(int index, ITokenRange item)
            {
                throw new NotSupportedException();
            }

            void ICollection<ITokenRange>.Add(ITokenRange item)
            {
                throw new NotSupportedException();
            }

            void ICollection<ITokenRange>.Clear()
            {
                throw new NotSupportedException();
            }

            bool ICollection<ITokenRange>.Contains(ITokenRange item)
            {
                return Enumerable.Contains<ITokenRange>(this, item);
            }

            void ICollection<ITokenRange>.CopyTo(ITokenRange[] array, int arrayIndex)
            {
                throw new NotSupportedException();
            }

            IEnumerator<ITokenRange> IEnumerable<ITokenRange>.GetEnumerator()
            {
                foreach (AugmentedDocumentView.LineSegment2 token in this)
                    yield return token;
            }

            bool ICollection<ITokenRange>.Remove(ITokenRange item)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The Line setter runs OnLineChanged only when the line actually changes.
        /// </summary>
        private abstract class AnchorBase
        {
            protected DocumentLine line;

            public DocumentLine Line
            {
                get => line;
                protected set
                {
                    if (line == value)
                        return;
                    line = value;
                    OnLineChanged();
                }
            }

            public int Offset { get; protected set; }

            public AnchorBase(DocumentLine line, int offset)
            {
                this.line = line;
                Offset = offset;
            }

            protected virtual void OnLineChanged()
            {
            }
        }

        /// <summary>
        /// Movable anchor kept in a line's tracker list. It follows edits through Shift and becomes
        /// invalid after Detach, with no line and offset -1. Moving it to a new line re-applies its
        /// styleable behavior.
        /// </summary>
        private class TrackingAnchor : AnchorBase, ISpanBoundary, IDisposable
        {
            private readonly Action2 anchorFlags;
            private IStyleable styleable;
            private readonly IVisualLine behavior;

            public Action2 AnchorFlags => anchorFlags;

            public IVisualLine Behavior => behavior;

            public int MoveCount { get; private set; }

            INestedSource ISpanBoundary.Line => Line;

            public TrackingAnchor(DocumentLine line, int offset, IVisualLine behavior, Action2 flags) : base(line, offset)
            {
                this.behavior = behavior;
                anchorFlags = flags;
                styleable = behavior as IStyleable;
            }

            protected override void OnLineChanged()
            {
                styleable?.Apply(this);
            }

            /// <summary>
            /// Reports line -1 once the anchor is detached.
            /// </summary>
            public SourceCoordinates Position => new SourceCoordinates(Line?.Count ?? -1, Offset);

            public void Dispose()
            {
                Line?.RemoveTracker(this);
            }

            public EditPosition ToVisualPosition()
            {
                return Line?.Lookup(Offset, ClickKind.Default) ?? default(EditPosition);
            }

            internal void Detach()
            {
                Line = null;
                Offset = -1;
            }

            /// <summary>
            /// MoveCount rises on every call, even for a detached anchor that isn't moved, and an
            /// offset of int.MaxValue is kept as it is.
            /// </summary>
            public void Shift(DocumentLine newLine, int delta)
            {
                MoveCount++;
                if (Line == null || Offset < 0)
                    return;

                Line = newLine;
                if (Offset != int.MaxValue)
                    Offset += delta;
            }
        }

        /// <summary>
        /// Anchor replaced whenever its line is tokenized again and never shifted, so MoveCount is
        /// always 0; Dispose only drops the line reference.
        /// </summary>
        private class FixedAnchor : AnchorBase, ISpanBoundary, IDisposable, IAnchorRef
        {
            private readonly Action2 anchorFlags;
            private readonly IVisualLine behavior;

            public Action2 AnchorFlags => anchorFlags;

            public INestedSource Owner => line;

            INestedSource ISpanBoundary.Line => Owner;

            public SourceCoordinates Position => new SourceCoordinates(line?.Count ?? -1, Offset);

            public IVisualLine Behavior => behavior;

            public int MoveCount => 0;

            public FixedAnchor(DocumentLine line, int offset, ISpanProvider provider, Action2 flags) : base(line, offset)
            {
                behavior = provider;
                anchorFlags = flags;
            }

            public void Dispose()
            {
                line = null;
            }

            public EditPosition ToVisualPosition()
            {
                return line?.Lookup(Offset, ClickKind.Default) ?? default(EditPosition);
            }
        }
    }

    /// <summary>
    /// Snapshot copy of a line built by IRoot.Build, flagged with ItemFlags.Eight and without a
    /// key; Fetch hands out ranges over its copied tokens.
    /// </summary>
    private class ClonedLine : DocumentLine, IPageLoader
    {
        public ClonedLine(EditorDocument editor, int index) : base(editor, index)
        {
            AddFlags(ItemFlags.Eight);
        }

        public override string Key => null;

        public override string ToString()
        {
            return "[CLONED] " + base.ToString();
        }

        public IToggleable Fetch(int start, int length, IHasEnabled filter = null)
        {
            return new ClonedRange(this, start, length, filter);
        }

        /// <summary>
        /// Covers offsets [start, start+length) of a cloned line, and reports that it alters the
        /// line.
        /// </summary>
        public class ClonedRange : IToggleable, IVisualLine, IRangeSource, IFlagged
        {
            private readonly ClonedLine line;
            private int start;
            private int end;
            private readonly IHasEnabled filter;

            public IHasEnabled Filter => filter;

            public ClonedRange(ClonedLine line, int start, int length, IHasEnabled filter)
            {
                this.line = line;
                this.start = start;
                end = start + length;
                this.filter = filter;
            }

            public bool AltersLine => true;

            public bool IsEmpty { get; set; }

            /// <summary>
            /// Yields tokens overlapping the range, slicing those cut by its edges. Example: range
            /// [3,7) over tokens [1,5) and [5,9) yields Slice(2,4) of the first and Slice(0,2) of
            /// the second.
            /// </summary>
            public IEnumerable<ITokenRange> GetTokens()
            {
                if (IsEmpty)
                    yield break;

                foreach (AugmentedDocumentView.LineSegment2 token in line.Tokens)
                {
                    if (token.EndOffset <= start)
                        continue;
                    if (token.StartOffset >= end)
                        yield break;

                    int from = 0;
                    int to = token.Length;
                    if (start > token.StartOffset)
                        from = start - token.StartOffset;
                    if (end < token.EndOffset)
                        to = end - token.StartOffset;

                    if (from == 0 && to == token.Length)
                    {
                        yield return token;
                        continue;
                    }

                    AugmentedDocumentView.LineSegment2 part = token.Slice(from, to);
                    if (part != null)
                        yield return part;
                }
            }
        }
    }

    /// <summary>
    /// Counts lines under five flag bits. Each line's bits are stored in its LineFlags, so Untrack
    /// subtracts exactly what Track added.
    /// </summary>
    private class LineStatistics
    {
        /// <summary>
        /// Bits are 8 for a line starting with two spaces and 4 for any tab. On top of that comes
        /// 16 for the last line, or otherwise 1 for a CRLF ending and 2 for any other. Example: "
        /// a\tb" with CRLF that is not last gives 8|4|1 = 13.
        /// </summary>
        public static int ComputeFlags(TextLine line, bool isLastLine)
        {
            int flags = 0;
            if (line.Text.StartsWith("  "))
                flags |= 8;
            if (line.Text.Contains('\t'))
                flags |= 4;
            if (isLastLine)
                flags |= 16;
            else if (line.HasCrLf)
                flags |= 1;
            else
                flags |= 2;
            return flags;
        }

        public void Track(DocumentLine line, TextLine textLine, bool isLastLine)
        {
            int flags = ComputeFlags(textLine, isLastLine);
            line.LineFlags = flags;
            // Bit i increments counters[i]; flags 13 increment counters 0, 2 and 3.
            for (int i = 0; i < 5; i++)
            {
                if ((flags & 1 << i) != 0)
                    counters[i]++;
            }
        }

        public void Untrack(DocumentLine line)
        {
            int flags = line.LineFlags;
            for (int i = 0; i < 5; i++)
            {
                if ((flags & 1 << i) != 0)
                    counters[i]--;
            }
            line.LineFlags = 0;
        }

        /// <summary>
        /// Packs counters 0 to 3 into a Padding in that order; the last-line count is not reported.
        /// </summary>
        public Padding GetStats()
        {
            return new Padding(counters[0], counters[1], counters[2], counters[3]);
        }

        private int[] counters = new int[5];
    }

    private enum EditKind
    {
        None = 0,
        Insert2 = 1,
        Delete = 2,
        Replace = 3,
        Move = 4,
        Split = 5,
    }
}
