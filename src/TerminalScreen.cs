/*
 * Models a terminal screen over an editor surface, keeping two screen buffers that each pair a
 * text document with per-line cell styles, and maps a viewport caret (column, row) to document
 * lines by adding the active buffer's TopLine. Text output flows through PutText, which wraps at
 * the visible width, scrolls TopLine when rows pass the bottom, pads the document with
 * EnsureSpaceUpToCoord, and writes cell styles and text together. Erase, insert, delete and scroll
 * operations pair each document edit with a matching LineAttributeStore shift so styles stay
 * aligned with their text. BeginBatch and EndBatch suspend view updates: deferred calls set flags
 * that EndBatch replays before repositioning the caret.
 */
using System;
using System.Text;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;

public class TerminalScreen
{
    /// <summary>
    /// When not null, WriteText appends every written string here in quotes and Reset empties it.
    /// </summary>
    public StringBuilder Log;

    protected readonly IEditorSurface View;

    /// <summary>
    /// cursor is relative to the viewport, not the document; currentWindow indexes windows.
    /// </summary>
    int currentWindow; string caption; TextPosition2 cursor;
    /// <summary>
    /// Each awaiting flag is set by a deferred call made while disableUpdateOps is true and is
    /// cleared by EndBatch once it runs the pending update.
    /// </summary>
    bool disableUpdateOps, awaitingLineChange, awaitingCursorChange, awaitingTruncation;// to enable silent updates, useful for mass text updates

    /// <summary>
    /// Passed by WriteText as mustCompletelyReWriteLine, so when true new text is inserted and
    /// existing characters move right; when false they are replaced.
    /// </summary>
    protected bool Overwrite;

    /// <summary>
    /// Created lazily by PutText when CreateLinkDetector returns a detector, and replaced once the
    /// previous tracker stops tracking.
    /// </summary>
    LinkTracker linkTracker;
    public CellStyle CurrentStyle;
    ScrollRegion scrollRegion;
    /// <summary>
    /// Buffer 0 gets an unlimited history limit and buffer 1 a limit of 0, so truncation keeps
    /// buffer 1 to the visible lines.
    /// </summary>
    ScreenBuffer[] windows = new ScreenBuffer[2];
    public TabStops Tabs = new TabStops();
    bool _allowWordWrap = true;

    /// <summary>
    /// currentWindow starts at 0, so setting ActiveBufferIndex here saves and restores buffer 0's
    /// own caret and offset, activating its document.
    /// </summary>
    public TerminalScreen(IEditorSurface view)
    {
        View = view;
        View.HScrollVisible = !WrapLines;
        for (int i = 0; i < windows.Length; i++)
            windows[i] = new ScreenBuffer(this, i != 0 ? 0 : int.MaxValue, view);
        ActiveBufferIndex = 0;
    }

    /// <summary>
    /// A line whose run has PendingWrap overflowed into the next line, so it is joined to it with
    /// no terminator; the index is passed to GetRun as an absolute document line.
    /// </summary>
    public string LineTerminator(int line)
    {
        if (ActiveBuffer?.Attributes?.GetRun(line).PendingWrap ?? false)
            return "";
        return "\r\n";
    }

    protected ScreenBuffer ActiveBuffer
    {
        get
        {
            // An out-of-range index falls back to buffer 0 instead of throwing.
            if (currentWindow < 0 || currentWindow >= windows.Length)
                return windows[0];
            return windows[currentWindow];
        }
    }

    public int ActiveBufferIndex
    {
        get { return currentWindow; }
        // Values above the last index clamp to it. The outgoing buffer's caret and scroll offset
        // are saved before currentWindow changes, then the incoming buffer's values are restored,
        // so each buffer resumes where it left off.
        set
        {
            if (value >= windows.Length) value = windows.Length - 1;
            ActiveBuffer.Caret = CaretPosition;
            ActiveBuffer.LineOffset = View.LineOffset;
            currentWindow = value;
            windows[value].Document.Activate();
            CaretPosition = windows[currentWindow].Caret;
            View.LineOffset = ActiveBuffer.LineOffset;
            View.ClearSelection(false);
        }
    }

    /// <summary>
    /// A buffer may hold VisibleLines plus LineLimit lines; older lines are cut from the top.
    /// Example: 24 visible, limit 1000, 1030 lines gives an excess of 1006, so 6 lines and their
    /// attribute records are removed and TopLine drops by 6, clamped at 0.
    /// </summary>
    void TruncateOldLinesIfAllowed()
    {
        ScreenBuffer buffer = ActiveBuffer;
        int excessLines = buffer.Document.LineCount - View.VisibleLines;
        if (excessLines <= buffer.LineLimit)
            return;
        int linesToRemove = excessLines - buffer.LineLimit;
        buffer.Document.RemoveLines(0, linesToRemove);
        buffer.Attributes.ShiftLinesUp(0, linesToRemove);
        ActiveBuffer.TopLine -= linesToRemove;
        if (ActiveBuffer.TopLine < 0) ActiveBuffer.TopLine = 0;
        View.Update(Anchor.PartialLines);
    }

    public int MaxHistoryLines
    {
        get { return windows[0].LineLimit; }
        // Only buffer 0's limit changes, but the active buffer is truncated at once.
        set { windows[0].LineLimit = value; TruncateOldLinesIfAllowed(); }
    }

    public string Title
    {
        get { return caption; }
        set
        {
            // TitleChanged is raised only when the new value differs from the old one.
            bool changed = caption != value;
            caption = value;
            if (changed && TitleChanged != null)
                TitleChanged(this, EventArgs.Empty);
        }
    }

    public event EventHandler TitleChanged;

    public ViewSize ViewportSize { get { return new ViewSize(View.VisibleColumns, View.VisibleLines); } }



    public TextPosition2 CaretPosition
    {
        get { return cursor; }
        // Column may reach VisibleColumns, one past the last cell, which marks a position waiting
        // to wrap; rows clamp to the viewport. An unchanged position returns early, and during a
        // batch the view caret is left for EndBatch.
        set
        {
            if (value.Column > this.View.VisibleColumns) value.Column = this.View.VisibleColumns;
            if (value.Column < 0) value.Column = 0;
            if (value.Row >= this.View.VisibleLines) value.Row = this.View.VisibleLines - 1;
            if (value.Row < 0) value.Row = 0;
            if (TextPosition2.AreEqual(value, this.cursor)) return;
            this.cursor = value;
            if (!this.disableUpdateOps)
                UpdateCaret();
        }
    }

    public void BeginBatch() { disableUpdateOps = true; }
    /// <summary>
    /// Pending updates run in a fixed order: line structure, full redraw, then truncation, and
    /// UpdateCaret comes last so the caret is mapped with the TopLine truncation may have changed.
    /// </summary>
    public void EndBatch()
    {
        disableUpdateOps = false;
        if (awaitingLineChange) { View.Update(Anchor.PartialLines); awaitingLineChange = false; }
        if (awaitingCursorChange) { awaitingCursorChange = false; View.Update(Anchor.Top); }
        if (awaitingTruncation) { TruncateOldLinesIfAllowed(); awaitingTruncation = false; }
        UpdateCaret();
    }



    /// <summary>
    /// With wrapping on, a column past the visible width is shown at column 0 of the next row; the
    /// document is padded first so the view can place the caret there.
    /// </summary>
    protected void UpdateCaret()
    {
        TextPosition2 caretPos = this.cursor; if (_allowWordWrap && caretPos.Column > this.View.VisibleColumns) caretPos = new TextPosition2(0, caretPos.Row + 1);
        SourceCoordinates sp = EnsureEditableCoordinates(caretPos);
        this.View.MoveCaret(sp);
    }

    protected SourceCoordinates ToSourceCoordinates(TextPosition2 wPos) { var rs = new SourceCoordinates(wPos.Row, wPos.Column); rs.Line += this.ActiveBuffer.TopLine; return rs; }
    SourceCoordinates EnsureEditableCoordinates(TextPosition2 wPos) { var sc = this.ToSourceCoordinates(wPos); this.EnsureSpaceUpToCoord(sc); return sc; }

    void NotifyDocStructureChanged() { if (disableUpdateOps) awaitingLineChange = true; else this.View.Update(Anchor.PartialLines); }
    protected void RequestFullRedraw() { if (disableUpdateOps) awaitingCursorChange = true; else this.View.Update(Anchor.Top); }


    /// <summary>
    /// Appends empty lines until the target line exists, then pads it with spaces up to the offset.
    /// Example: offset 5 on an empty line inserts 5 spaces. The view is notified only if something
    /// was added.
    /// </summary>
    void EnsureSpaceUpToCoord(SourceCoordinates coords)
    {
        bool spaceChanged = false;
        var doc = this.ActiveBuffer.Document;
        while (coords.Line >= doc.LineCount)
        {
            doc.AppendLine("");
            spaceChanged = true;
        }
        var nCurlineLen = doc.GetLine(coords.Line).Length;
        if (nCurlineLen < coords.CharOffset)
        {
            doc.ReplaceLineSubstring(coords.WithCharOffset(nCurlineLen), 0, new string(' ', coords.CharOffset - nCurlineLen));
            spaceChanged = true;
        }
        if (!spaceChanged)
            return;
        NotifyDocStructureChanged();
    }


    protected virtual bool IsAlternateBuffer { get { return false; } }


    public virtual void ScrollToEnd()
    {
        if (this.ActiveBuffer == null)
            return;
        var line = this.ActiveBuffer.Document.LineCount - this.View.VisibleLines;
        if (line < 0) line = 0;
        View.LineOffset = line;
        int linesAdded = line - this.ActiveBuffer.TopLine;
        this.ActiveBuffer.TopLine = line;
        if (linesAdded != 0)
            this.MoveCaretBy(0, -linesAdded);
        TruncateOldLinesIfAllowed();
        this.View.Update(Anchor.Top);
    }



    /// <summary>
    /// Rows clamp at 0 and columns at VisibleColumns - 1 here; a negative column is later clamped
    /// by the CaretPosition setter.
    /// </summary>
    public void MoveCaretBy(int x, int y, bool bStayInSafezone = false)
    { TextPosition2 p = this.cursor; p.Column += x; p.Row += y; if (p.Row < 0) p.Row = 0; if (p.Column >= View.VisibleColumns) p.Column = View.VisibleColumns - 1; MoveCaretBy(p, bStayInSafezone); }


    /// <summary>
    /// With bStayInSafezone, rows past the scroll region's bottom scroll the region, and rows past
    /// the screen advance TopLine; without it the row is clamped to the last visible row.
    /// </summary>
    protected void MoveCaretBy(TextPosition2 newPos, bool bStayInSafezone = false)
    {
        bool hadScrolled = false;
        if (scrollRegion != null & bStayInSafezone)
        {
            // Each step adds a blank line below the region and removes its top line, so the
            // region's text moves up one row.
            while (newPos.Row > scrollRegion.Bottom)
            {
                ScrollBufferContent(scrollRegion.Top, 1, true);
                newPos.Row--;
                this.View.RequestForcibleCursorUpdating();
            }
        }
        if (newPos.Row >= this.View.VisibleLines)
        {
            if (bStayInSafezone)
            {
                // Example: 24 visible lines and row 25 advance TopLine by 2 and leave the caret on
                // row 23.
                ActiveBuffer.TopLine += newPos.Row - (this.View.VisibleLines - 1);
                newPos.Row = this.View.VisibleLines - 1;
                hadScrolled = true;
            }
            else newPos.Row = this.View.VisibleLines - 1;
        }
        CaretPosition = newPos;

        EnsureEditableCoordinates(this.cursor);
        // Scrolling may push the buffer past its history limit; during a batch the truncation is
        // deferred to EndBatch.
        if (hadScrolled)
        {
            if (disableUpdateOps)
                awaitingTruncation = true;
            else
                TruncateOldLinesIfAllowed();
        }
    }


    protected void AddConsoleString(string text)
    {
        if (Log != null)
            Log.AppendLine(text);
    }


    /// <summary>
    /// Null or empty text is ignored. Text is written at the caret in CurrentStyle and the caret
    /// moves to the position just after it unless moveCursor is false.
    /// </summary>
    public void WriteText(string text, bool moveCursor = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        AddConsoleString("'" + text + "'");
        var new_pos = PutText(this.cursor, text, CurrentStyle, true, Overwrite);
        if (moveCursor) this.CaretPosition = new_pos;
    }


    /// <summary>
    /// Repeats the character just left of the caret, or a space at column 0 or past the line's end.
    /// The style is taken from the cell at the caret's own offset, or the default if none exists.
    /// The caret is not moved.
    /// </summary>
    protected void RepeatPreviousChar(int count)
    {
        var sc = ToSourceCoordinates(this.cursor);
        var line = this.ActiveBuffer.Document.GetLine(sc.Line);
        char ch = ' ';
        if (sc.CharOffset > 0 && line != null && sc.CharOffset <= line.Length)
            ch = line[sc.CharOffset - 1];
        var ca = default(CellStyle);
        var lineData = ActiveBuffer.Attributes.GetRun(sc.Line);
        if (lineData.Cells != null && sc.CharOffset < lineData.Cells.Length)
            ca = lineData.Cells[sc.CharOffset];
        PutText(this.cursor, new string(ch, count), ca, true);
    }


    /// <summary>
    /// Every cleared row is filled with CurrentStyle; the caret's own row is handled by EraseLine
    /// and the other rows are cleared from column 0.
    /// </summary>
    public void EraseDisplay(EraseDisplayMode direction)
    {
        var caret = this.cursor;
        switch (direction)
        {
            case EraseDisplayMode.CursorToEnd:
                EraseLine(EraseLineMode.CursorToEnd);
                for (int nLine = caret.Row + 1; nLine < View.VisibleLines; nLine++)
                    ClearFrom(nLine, 0, CurrentStyle);
                break;
            case EraseDisplayMode.StartToCursor:
                EraseLine(EraseLineMode.StartToCursor);
                for (int nLine = 0; nLine < caret.Row; nLine++)
                    ClearFrom(nLine, 0, CurrentStyle);
                break;
            case EraseDisplayMode.WholeScreen:
                for (int nLine = 0; nLine < View.VisibleLines; nLine++)
                    ClearFrom(nLine, 0, CurrentStyle);
                break;
            default:
                break;
        }
    }


    public void EraseLine(EraseLineMode eDirection)
    {
        var cp = this.cursor;
        switch (eDirection)
        {
            case EraseLineMode.CursorToEnd: ClearFrom(cp.Row, cp.Column, CurrentStyle); break;
            // Column + 1 spaces are written so the caret's cell is cleared too. Example: caret
            // column 4 overwrites columns 0 to 4.
            case EraseLineMode.StartToCursor: PutText(new TextPosition2(0, cp.Row), new string(' ', cp.Column + 1), CurrentStyle); break;
            case EraseLineMode.WholeLine: ClearFrom(cp.Row, 0, CurrentStyle); break;
        }
    }

    /// <summary>
    /// Text and cells at the caret shift left by count; the cell array keeps its length, with
    /// default cells filling the end.
    /// </summary>
    public void DeleteCharacters(int count)
    {
        var sc = ToSourceCoordinates(this.cursor);
        this.ActiveBuffer.Document.ReplaceLineSubstring(sc, count, "");
        this.ActiveBuffer.Attributes.DeleteCells(this.cursor, count);
        View.Update(Anchor.Top);
    }

    /// <summary>
    /// Cells are shifted before the text so both open the same gap of count positions at the caret.
    /// </summary>
    public void InsertBlanks(int count, char with_ch = ' ')
    {
        var sc = ToSourceCoordinates(this.cursor);
        this.ActiveBuffer.Attributes.InsertCells(this.cursor, count);
        this.ActiveBuffer.Document.ReplaceLineSubstring(sc, 0, new string(with_ch, count));
        View.Update(Anchor.Top);
    }



    protected void ReleaseLinkTracker()
    {
        if (this.linkTracker != null)
            this.linkTracker.Release();
        this.linkTracker = null;
    }


    /// <summary>
    /// Returning null, as here, disables link detection in PutText.
    /// </summary>
    public virtual ILinkDetector CreateLinkDetector()
    {
        return null;
    }



    /// <summary>
    /// Returns the viewport position just after the written text. bConsumeOriginalChars lets rows
    /// past the bottom scroll TopLine; mustCompletelyReWriteLine inserts text instead of replacing
    /// it.
    /// </summary>
    protected TextPosition2 PutText(TextPosition2 atPos, string str, CellStyle charStyle, bool bConsumeOriginalChars = true, bool mustCompletelyReWriteLine = false)
    {
        // At or past the right edge, the row is flagged as pending wrap and writing moves to
        // column 0 of the next row.
        if (_allowWordWrap && atPos.Column >= this.View.VisibleColumns)
        {
            this.ActiveBuffer.Attributes.MarkPendingWrap(atPos.Row);
            atPos = new TextPosition2(0, atPos.Row + 1);
        }

        // Example: 24 visible lines and row 25 scroll TopLine by 2 and write on row 23.
        if (bConsumeOriginalChars && atPos.Row >= this.View.VisibleLines)
        {
            int nScrollNum = atPos.Row - this.View.VisibleLines + 1;
            this.ActiveBuffer.TopLine += nScrollNum;
            atPos = new TextPosition2(atPos.Column, atPos.Row - nScrollNum);
        }

        EnsureEditableCoordinates(atPos);

        // Text wider than the rest of the row is split: the first chunk fills the row, then each
        // chunk is at most VisibleColumns long. Each recursive call starts at the returned column,
        // which equals VisibleColumns, so it wraps first. Example: 80 columns, column 75 and 90
        // chars write 5, then 80, then 5.
        if (_allowWordWrap)
        {
            int charsLeftThisLine = this.View.VisibleColumns - atPos.Column;
            if (str.Length > charsLeftThisLine)
            {
                atPos = PutText(atPos, str.Substring(0, charsLeftThisLine), charStyle, true);
                for (int offs = charsLeftThisLine; offs < str.Length; )
                {
                    var nextCol = Math.Min(str.Length - offs, this.View.VisibleColumns);
                    atPos = PutText(atPos, str.Substring(offs, nextCol), charStyle, true);
                    offs += nextCol;
                }
                return atPos;
            }
        }

        var sp = ToSourceCoordinates(atPos);
        // The length is read before editing; after padding it is at least the write offset.
        var doc = ActiveBuffer.Document; var lineLenBefore = doc.GetLine(sp.Line).Length;
        if (linkTracker == null || !linkTracker.IsTracking)
        {
            var linkDetector = CreateLinkDetector();
            if (linkDetector != null)
                linkTracker = new LinkTracker(linkDetector, sp);
        }

        // Null when there is no tracker or the write does not continue the tracked text.
        var remappedCharacterCoords = linkTracker == null ? null : linkTracker.TrackText(str, sp);
        if (mustCompletelyReWriteLine)
            ActiveBuffer.Attributes.InsertCells(atPos, str.Length);
        ActiveBuffer.Attributes.WriteCells(atPos, str.Length, charStyle, remappedCharacterCoords);

        if (mustCompletelyReWriteLine)
            doc.ReplaceLineSubstring(sp, 0, str);
        else
        {
            // At most str.Length characters are replaced, fewer where the line ends sooner.
            // Example: length 10, offset 8 and 5 new chars remove 2.
            var toRemove = Math.Min(str.Length, lineLenBefore - sp.CharOffset);
            doc.ReplaceLineSubstring(sp, toRemove, str);
        }

        // The returned column may equal VisibleColumns, so the next write wraps.
        RequestFullRedraw(); atPos.Column += str.Length;
        if (bConsumeOriginalChars && atPos.Row >= this.View.VisibleLines)
        {
            int nScrollNum = atPos.Row - this.View.VisibleLines + 1;
            this.ActiveBuffer.TopLine += nScrollNum;
            atPos.Row -= nScrollNum;
        }

        // Without wrapping, the view is told the line grew so its horizontal scroll can follow.
        if (!_allowWordWrap)
        {
            this.View.OnLineLengthIncreased(sp.Line);
            NotifyDocStructureChanged();
        }

        return atPos;
    }


    /// <summary>
    /// Column 0 resets the whole line record; otherwise cells from the start to the right edge
    /// become default. A non-default fill then writes styled spaces to the edge so the background
    /// color shows.
    /// </summary>
    protected void ClearFrom(int nLine, int nStartingPos, CellStyle fillStyle)
    {
        TextPosition2 coordsInWorkingWnd = new TextPosition2(nStartingPos, nLine);
        SourceCoordinates scr = ToSourceCoordinates(coordsInWorkingWnd);
        // ClearLine takes a viewport row and converts it to a document line itself.
        if (nStartingPos == 0) ActiveBuffer.Attributes.ClearLine(nLine);
        else ActiveBuffer.Attributes.WriteCells(coordsInWorkingWnd, -1, default(CellStyle), null);
        this.ActiveBuffer.Document.ReplaceLineSubstring(scr, -1, "");
        EnsureEditableCoordinates(this.cursor);

        if (!fillStyle.IsDefault)
        {
            var nCharsToWrite = View.VisibleColumns - nStartingPos;
            if (nCharsToWrite > 0)
            {
                ActiveBuffer.Attributes.WriteCells(coordsInWorkingWnd, nCharsToWrite, fillStyle, null);
                this.ActiveBuffer.Document.ReplaceLineSubstring(scr, -1, new string(' ', nCharsToWrite));
            }
        }
    }


    /// <summary>
    /// Unlike ClearDocument, this also clears the selection, all line attributes, CurrentStyle and
    /// the log.
    /// </summary>
    public virtual void Reset()
    {
        ActiveBuffer.Document.ResetContent();
        ActiveBuffer.TopLine = 0; this.CaretPosition = new TextPosition2(0, 0);
        View.ClearSelection(true);
        ActiveBuffer.Attributes.Reset();
        CurrentStyle = default(CellStyle);
        View.Update(Anchor.Bottom);
        if (Log != null)
            Log.Length = 0;
    }


    void ScrollBufferContent(int nArea_start, int nScrollBy, bool allow_new_lines)
    {
        ITextBuffer doc = ActiveBuffer.Document;
        if (allow_new_lines)
        {
            var nMaxLine = Math.Min(doc.LineCount, ActiveBuffer.TopLine + View.VisibleLines);
            if (scrollRegion != null) nMaxLine = Math.Min(nMaxLine, ActiveBuffer.TopLine + scrollRegion.Bottom + 1);
            doc.InsertText(new SourceCoordinates(nMaxLine, 0), new string('\n', nScrollBy));
            ActiveBuffer.Attributes.ShiftLinesDown(nMaxLine, nScrollBy);
        }
        var nOriginalTopLine = nArea_start + ActiveBuffer.TopLine;
        // Capped so removal never runs past the document's end.
        var nRemoveLineCount = Math.Min(nScrollBy, doc.LineCount - nOriginalTopLine);
        ActiveBuffer.RemoveLines(nOriginalTopLine, nRemoveLineCount);
        this.View.Update(Anchor.Bottom);
    }


    /// <summary>
    /// Blank lines appear at the bottom of the screen or region, and nLineCount lines are removed
    /// at viewport row nLineStart.
    /// </summary>
    protected void InsertLinesAt(int nLineStart, int nLineCount) { ScrollBufferContent(nLineStart, nLineCount, true); }


    /// <summary>
    /// Opens lineCount blank lines at the row, then removes the same number just below the region
    /// or screen so text under it keeps its rows. Example: region 5 to 10 and a start of 6 remove
    /// lines starting at row 11.
    /// </summary>
    protected void DeleteLines(int lineStart, int lineCount, bool allowNewLinesAutoAdding = true)
    {
        int visibleWndLines = View.VisibleLines;
        if (scrollRegion != null && scrollRegion.Contains(lineStart))
            visibleWndLines = scrollRegion.Bottom + 1;
        var absLine = lineStart + ActiveBuffer.TopLine;
        ActiveBuffer.InsertNewLines(absLine, lineCount);
        if (allowNewLinesAutoAdding && ActiveBuffer.Document.LineCount > this.ActiveBuffer.TopLine + visibleWndLines)
            ScrollBufferContent(visibleWndLines, lineCount, false);
        this.View.Update(Anchor.Bottom);
    }


    public string GetLineText(int nLine) { var sc = ToSourceCoordinates(new TextPosition2(0, nLine)); return ActiveBuffer.Document.GetLine(sc.Line); }


    public bool WrapLines
    {
        get { return _allowWordWrap; }
        // The horizontal scroll bar is shown only when wrapping is off.
        set { _allowWordWrap = value; View.HScrollVisible = !value; View.Update(Anchor.Middle); }
    }


    public bool HasScrollRegion { get { return scrollRegion != null; } }
    public void SetScrollRegion(int nFrom, int nTo)
    {
        // A full-screen range or one whose end is not after its start clears the region. Example:
        // with 24 visible, (0, 23) and (5, 5) both reset it.
        if ((nFrom == 0 && nTo == View.VisibleLines - 1) || nTo <= nFrom) { ResetScrollRegion(); return; }
        scrollRegion = new ScrollRegion { Top = nFrom, Bottom = nTo };
        CaretPosition = new TextPosition2(0, nFrom);
        EnsureEditableCoordinates(this.cursor);
    }

    public void ResetScrollRegion() { scrollRegion = null; CaretPosition = new TextPosition2(0, 0); EnsureEditableCoordinates(this.cursor); }
    protected int ScrollRegionTop { get { return scrollRegion == null ? 0 : scrollRegion.Top; } }
    protected int ScrollRegionBottom { get { return scrollRegion == null ? View.VisibleLines - 1 : scrollRegion.Bottom; } }


    /// <summary>
    /// Switches back to buffer 0 first. Rows from the document start through the caret's line are
    /// marked wrapped. A caret already at column 0 does not move; otherwise it goes to column 0 of
    /// the next row, scrolling if needed.
    /// </summary>
    public void NewLine()
    {
        ActiveBufferIndex = 0;
        ActiveBuffer.Attributes.MarkRowsWrapped(ToSourceCoordinates(this.cursor).Line + 1);
        if (this.cursor.Column > 0)
            MoveCaretBy(-CaretPosition.Column, 1, true);
        View.Update(Anchor.Top);
    }

    public virtual void LineFeed()
    {
        NewLine();
    }


    /// <summary>
    /// Writes the cursor field directly, bypassing the setter's clamping and equality check, so
    /// UpdateCaret is called explicitly. Attributes, style and log are kept.
    /// </summary>
    public void ClearDocument()
    {
        ActiveBuffer.Document.ResetContent();
        cursor = default(TextPosition2);
        ActiveBuffer.TopLine = 0;
        UpdateCaret();
        View.Update(Anchor.Top);
    }


    public TextPosition2 ToTextPosition(SourceCoordinates scr)
    {
        // The reverse of ToSourceCoordinates; lines above TopLine give negative rows.
        return new TextPosition2(scr.CharOffset, scr.Line - ActiveBuffer.TopLine);
    }


    public virtual void HandleInput(KeyboardEventArgs e)
    {
    }



    /// <summary>
    /// Holds one screen's document and attributes, plus the caret and scroll offset saved while
    /// another buffer is active. TopLine is the document line shown on viewport row 0.
    /// </summary>
    protected class ScreenBuffer
    {
        public readonly ITextBuffer Document;
        public readonly LineAttributeStore Attributes;
        public TextPosition2 Caret;
        public int LineOffset;
        public int LineLimit;

        int topLine;

        public int TopLine
        {
            get { return topLine; }
            set { topLine = value; }
        }


        /// <summary>
        /// The attribute store is created first because the document is built with it as its
        /// renderer.
        /// </summary>
        public ScreenBuffer(TerminalScreen model, int nHistorySize, IEditorSurface view)
        {
            this.Attributes = new LineAttributeStore(model);
            this.Document = view.CreateEmptyDocument(this.Attributes);
            this.LineLimit = nHistorySize;
        }

        /// <summary>
        /// Walks back from the end to the last line with non-whitespace text; a null line counts as
        /// blank. Example: lines "a", "", " " keep 1 line and remove 2.
        /// </summary>
        public void TrimTrailingBlankLines()
        {
            int nFirstNonEmptyLine = 0;
            nFirstNonEmptyLine = Document.LineCount;
            for (; nFirstNonEmptyLine > 0; nFirstNonEmptyLine--)
                if (!string.IsNullOrEmpty(Document.GetLine(nFirstNonEmptyLine - 1)?.Trim())) break;

            if (nFirstNonEmptyLine < Document.LineCount)
                RemoveLines(nFirstNonEmptyLine, Document.LineCount - nFirstNonEmptyLine);
        }

        /// <summary>
        /// TopLine is set to LineCount, one past the last line.
        /// </summary>
        public void AppendText(string str)
        {
            TrimTrailingBlankLines();
            if (!string.IsNullOrEmpty(str))
            {
                InsertNewLines(Document.LineCount, 1);
                Document.ReplaceLineSubstring(new SourceCoordinates(Document.LineCount - 1, 0), 0, str);
            }
            TopLine = Document.LineCount;

        }

        /// <summary>
        /// Attributes and text shift by the same start and count so records stay on their lines.
        /// </summary>
        public void RemoveLines(int start, int count)
        {
            Attributes.ShiftLinesUp(start, count);
            Document.RemoveLines(start, count);
        }

        /// <summary>
        /// A start equal to LineCount has no line to insert before, so the newlines go after the
        /// last character of the final line.
        /// </summary>
        public void InsertNewLines(int start, int count)
        {
            Attributes.ShiftLinesDown(start, count);
            if (start == Document.LineCount)
                Document.InsertText(new SourceCoordinates(start - 1, Document.GetLine(start - 1).Length), new string('\n', count));
            else
                Document.InsertText(new SourceCoordinates(start, 0), new string('\n', count));
        }
    }

    /// <summary>
    /// IsBlank ignores Annotation; ShiftLinesDown uses it to decide whether trailing records can be
    /// dropped.
    /// </summary>
    public struct LineInfo
    {
        public CellStyle[] Cells;
        public bool IsWrapped, PendingWrap;
        public ILineTag Annotation;
        public DateTime LastModified;
        public bool IsBlank { get { return Cells == null && !IsWrapped && !PendingWrap && LastModified == default(DateTime); } }
        public override string ToString()
        {
            if (this.Cells == null)
                return "(no data)";
            return string.Format("{0} entries", this.Cells.Length);
        }
    }


    /// <summary>
    /// Color values index the cols table in ToString, where 0 reads as "Default". IsDefault lets
    /// WriteCells skip storage.
    /// </summary>
    public struct CellStyle
    {
        public short Foreground, Background; public bool IsBright;// foreground and background colors and bright flag
        public bool IsInverse;
        public ColorExtension Extension; public CellLink Link;

        /// <summary>
        /// Object.Equals on the CellLink struct compares its Action field by value.
        /// </summary>
        public bool IsSameAs(CellStyle other)
        {
            return this.Foreground == other.Foreground && this.Background == other.Background && this.IsBright == other.IsBright &&
                this.IsInverse == other.IsInverse && Object.Equals(this.Extension, other.Extension) && Object.Equals(this.Link, other.Link);
        }


        /// <summary>
        /// Values of 9 or more read as "Invalid".
        /// </summary>
        static string ColorToString(short colValue) { if (colValue >= cols.Length) return "Invalid"; return cols[colValue]; }
        public bool IsDefault { get { return Foreground == 0 && Background == 0 && !IsBright && !IsInverse && Extension == null && Link.Action == null; } }
        public override string ToString()
        {
            if (this.IsDefault)
                return "Default";
            string sRes = string.Format("{0} on {1}", ColorToString(this.Foreground), ColorToString(this.Background));
            if (this.IsInverse) sRes += " [inverse]";
            if (this.IsBright) sRes += " [bright]";
            return sRes;
        }
        static readonly string[] cols = { "Default", "Black", "Red", "Green", "Yellow", "Blue", "Magenta", "Cyan", "White" };


        public abstract class ColorExtension
        {
        }
    }


    /// <summary>
    /// Keeps one LineInfo per absolute document line in a lazily grown array; lines outside it read
    /// as an empty LineInfo. Draw stores link actions the view reports.
    /// </summary>
    protected class LineAttributeStore : IRenderer
    {
        TerminalScreen m_Screen;
        LineInfo[] linesData;

        public LineAttributeStore(TerminalScreen screen) { this.m_Screen = screen; }

        public LineInfo GetRun(int absLine)
        {
            if (linesData == null || absLine >= linesData.Length) return new LineInfo();
            return linesData[absLine];
        }


        /// <summary>
        /// Only each cell's Link is set; the cell array grows to at least endColumn.
        /// </summary>
        public void Draw(int absLine, int startColumn, int endColumn, ILinkAction action)
        {
            if (endColumn <= startColumn) return;
            EnsureArrayCapacity(absLine);
            if ((this.linesData[absLine].Cells == null ? 0 : this.linesData[absLine].Cells.Length) <= endColumn)
                Array.Resize(ref this.linesData[absLine].Cells, endColumn);
            for (int i = startColumn; i < endColumn; i++)
            {
                ref var cell = ref this.linesData[absLine].Cells[i];
                cell.Link = new CellLink { Action = action };
            }
        }


        /// <summary>
        /// The first allocation holds at least 1024 records; growth is by a third or to absLine +
        /// 1. Example: length 1024 and need 2000 gives max(1365, 2001) = 2001.
        /// </summary>
        void EnsureArrayCapacity(int absLine)
        {
            if (this.linesData == null)
                this.linesData = new LineInfo[Math.Max(absLine + 1, 1024)];
            else if (absLine >= this.linesData.Length)
                Array.Resize(ref this.linesData, Math.Max(this.linesData.Length * 4 / 3, absLine + 1));
        }


        /// <summary>
        /// from is a viewport position: its row becomes a document line, but its column is used
        /// directly as the cell index.
        /// </summary>
        internal void WriteCells(TextPosition2 from, int charCount, CellStyle style, CellLink[] links = null)
        {
            SourceCoordinates sc = this.m_Screen.ToSourceCoordinates(from);
            var absFrom = from.Column;
            // Default style with no links and no need for attributes stores nothing when the line
            // has no record yet.
            if (style.IsDefault && links == null && !m_Screen.View.NeedsLineAttributes)
            {
                if (this.linesData == null || sc.Line >= this.linesData.Length)
                    return;
            }
            EnsureArrayCapacity(sc.Line);
            ref var effectiveLine = ref this.linesData[sc.Line];
            // Wrap flags are cleared and the time stamped even when the next check returns without
            // writing cells.
            effectiveLine.IsWrapped = false;
            effectiveLine.PendingWrap = false;
            effectiveLine.LastModified = DateTime.Now;
            if (style.IsDefault && links == null && effectiveLine.Cells == null)
                return;
            if (effectiveLine.Cells == null || effectiveLine.Cells.Length < this.m_Screen.View.VisibleColumns)
                Array.Resize(ref effectiveLine.Cells, this.m_Screen.View.VisibleColumns);
            // Offset -1 or past the width becomes the width, so nothing is written.
            if (absFrom == -1 || absFrom > this.m_Screen.View.VisibleColumns)
                absFrom = this.m_Screen.View.VisibleColumns;
            var remainingSpace = this.m_Screen.View.VisibleColumns - absFrom;
            // -1 means to the right edge. Example: width 80, column 70, count 20 gives 10 cells.
            if (charCount == -1 || charCount > remainingSpace)
                charCount = remainingSpace;
            for (int i = 0; i < charCount; i++)
            {
                effectiveLine.Cells[absFrom + i] = style;
                // Link i pairs with the i-th written cell; cells past the array's end get no link.
                if (links != null && i < links.Length)
                    effectiveLine.Cells[absFrom + i].Link = links[i];
                else
                    effectiveLine.Cells[absFrom + i].Link = default(CellLink);
            }
        }


        /// <summary>
        /// nAbsLine is treated as a viewport row. The whole record resets, including wrap flags and
        /// annotation.
        /// </summary>
        public void ClearLine(int nAbsLine)
        {
            SourceCoordinates sc = this.m_Screen.ToSourceCoordinates(new TextPosition2(0, nAbsLine));
            if (linesData != null && sc.Line < linesData.Length)
                linesData[sc.Line] = new LineInfo();
        }

        /// <summary>
        /// Drops count records at absLine and moves later ones up, blanking the freed tail; the
        /// length is unchanged. Example: length 1024, absLine 1020, count 10 caps count at 4.
        /// </summary>
        public void ShiftLinesUp(int absLine, int count)
        {
            if (linesData == null || absLine >= linesData.Length)
                return;
            count = Math.Min(count, linesData.Length - absLine);
            for (int line = absLine; line < linesData.Length; line++)
            {
                int i = line + count;
                if (i < linesData.Length)
                    linesData[line] = linesData[i];
                else
                    linesData[line] = new LineInfo();
            }
        }



        /// <summary>
        /// Opens count blank records at absLine. The array grows by count only when it is too short
        /// or its last count records are not all blank; otherwise those blank records are
        /// overwritten. Example: last 3 blank and count 2 means no resize.
        /// </summary>
        public void ShiftLinesDown(int absLine, int count)
        {
            if (linesData == null || absLine >= linesData.Length) return;
            bool resize = false;
            if (linesData.Length < absLine + count)
                resize = true;
            else
            {
                for (int i = 0; i < count; i++)
                    if (!linesData[linesData.Length - 1 - i].IsBlank)
                    {
                        resize = true;
                        break;
                    }
            }
            if (resize) Array.Resize(ref linesData, linesData.Length + count);
            for (int i = linesData.Length - 1; i >= absLine + count; i--)
                linesData[i] = linesData[i - count];
            for (int i = 0; i < count; i++)
                linesData[absLine + i] = new LineInfo();
        }


        /// <summary>
        /// Cells from the caret shift left by count and the tail fills with defaults.
        /// </summary>
        public void DeleteCells(TextPosition2 pos, int count)
        {
            SourceCoordinates sc = this.m_Screen.ToSourceCoordinates(pos);
            if (linesData == null || sc.Line >= linesData.Length)
                return;
            ref var effectiveLine = ref linesData[sc.Line];
            effectiveLine.IsWrapped = false;
            effectiveLine.PendingWrap = false;
            if (effectiveLine.Cells != null)
            {
                for (int i = sc.CharOffset; i < effectiveLine.Cells.Length; i++)
                {
                    int source = i + count;
                    if (source < effectiveLine.Cells.Length)
                        effectiveLine.Cells[i] = effectiveLine.Cells[source];
                    else
                        effectiveLine.Cells[i] = default(CellStyle);
                }
            }
        }


        /// <summary>
        /// Lines without cells are left alone. Cells shift right, dropping those past the end, and
        /// the new ones copy the original cell at the offset. Example: offset 3, count 2 fill cells
        /// 3 and 4 with the old cell 3, which moves to 5.
        /// </summary>
        public void InsertCells(TextPosition2 pos, int count)
        {
            SourceCoordinates sc = this.m_Screen.ToSourceCoordinates(pos);
            if (linesData == null || sc.Line >= linesData.Length || linesData[sc.Line].Cells == null)
                return;
            ref var effectiveLine = ref linesData[sc.Line];
            effectiveLine.IsWrapped = false;
            effectiveLine.PendingWrap = false;
            for (int i = effectiveLine.Cells.Length - 1; i >= sc.CharOffset + count; i--)
                effectiveLine.Cells[i] = effectiveLine.Cells[i - count];
            for (int i = 0; i < count && sc.CharOffset + i < effectiveLine.Cells.Length; i++)
                effectiveLine.Cells[sc.CharOffset + i] = effectiveLine.Cells[sc.CharOffset];
        }


        internal void Reset()
        {
            linesData = null;
        }


        internal void MarkRowsWrapped(int lineCount)
        {
            EnsureArrayCapacity(lineCount - 1);
            for (int i = 0; i < lineCount; i++)
                linesData[i].IsWrapped = true;
        }


        /// <summary>
        /// nLine is a viewport row converted to a document line.
        /// </summary>
        public void MarkPendingWrap(int nLine)
        {
            SourceCoordinates sc = this.m_Screen.ToSourceCoordinates(new TextPosition2(0, nLine));
            EnsureArrayCapacity(sc.Line);
            linesData[sc.Line].PendingWrap = true;
        }


        internal void SetAnnotationAtLine(int absLine, ILineTag tag)
        {
            EnsureArrayCapacity(absLine);
            linesData[absLine].Annotation = tag;
        }
    }


    private class LinkTracker
    {
        ILinkDetector parser;
        SourceCoordinates parseEnd;
        public bool IsTracking { get { return isValid; } private set { isValid = value; } }
        bool isValid = true;

        public LinkTracker(ILinkDetector parser, SourceCoordinates parseEnd)
        { this.parser = parser; this.parseEnd = parseEnd; }


        public SourceCoordinates Anchor
        {
            get { return parseEnd; }
            set { parseEnd = value; }
        }


        static SourceCoordinates _nextLine(SourceCoordinates sp) { return new SourceCoordinates(sp.Line + 1, 0); }
        public CellLink[] TrackText(string str, SourceCoordinates sourceCoordinates)
        {
            // A null string returns null without changing state.
            if (!IsTracking || str == null) return null;
            if (sourceCoordinates != parseEnd && sourceCoordinates != _nextLine(parseEnd))
            {
                if (this.parser != null)
                    this.parser.Cancel();
                this.IsTracking = false;
                return null;
            }

            this.parseEnd = new SourceCoordinates(sourceCoordinates.Line, sourceCoordinates.CharOffset + str.Length);
            return this.parser.Detect(str);
        }

        /// <summary>
        /// Cancels the detector but leaves IsTracking unchanged; ReleaseLinkTracker drops the
        /// reference.
        /// </summary>
        public void Release()
        {
            if (this.parser != null)
                this.parser.Cancel();
        }
    }

    /// <summary>
    /// One flag per column; the array grows only when a stop is set.
    /// </summary>
    public class TabStops
    {
        bool[] stops = new bool[0];

        public void SetCharTab(int ch)
        {
            if (ch > 65536) ch = 65536;
            if (ch >= stops.Length) Array.Resize(ref stops, ch + 1);
            stops[ch] = true;
        }
        /// <summary>
        /// Past the array, spacing is defTabSize, or 8 when it is not positive. Example: column 10
        /// with 8 gives 6. Inside, it is the distance to the next set stop, or 1 if none.
        /// </summary>
        public int TabIntervalAfter(int cur_col, int defTabSize)
        {
            if (cur_col >= stops.Length)
            {
                if (defTabSize <= 0) defTabSize = 8;
                return defTabSize - (cur_col % defTabSize);
            }
            for (int i = cur_col + 1; i < stops.Length; i++)
                if (stops[i])
                    return i - cur_col;

            return 1;
        }

        /// <summary>
        /// The array keeps its length, so afterwards columns below it advance by 1 instead of the
        /// default spacing.
        /// </summary>
        public void ClearAllTabs()
        {
            for (int i = 0; i < stops.Length; i++)
                stops[i] = false;
        }

        internal void ClearCursorTab(int column)
        {
            if (column < stops.Length) stops[column] = false;
        }

        /// <summary>
        /// Returns the distance back to the previous stop; column 0 is never checked, so with none
        /// earlier it returns cur_col. Example: stop at 8, column 12 gives 4. An empty array gives
        /// 0.
        /// </summary>
        internal int TabIntervalBefore(int cur_col)
        {
            if (cur_col >= stops.Length)
                cur_col = stops.Length - 1;
            if (cur_col <= 0) return 0;
            for (int i = cur_col - 1; i > 0; i--)
                if (stops[i]) return cur_col - i;
            return cur_col;
        }
    }


    /// <summary>
    /// Top and Bottom are inclusive viewport rows.
    /// </summary>
    class ScrollRegion
    {
        public int Top, Bottom;
        public override string ToString() { return string.Format("Lines {0}-{1}", Top, Bottom); }

        public bool Contains(int line) { return line >= Top && line <= Bottom; }
    }


    /// <summary>
    /// Detect returns per-character links for written text; Cancel is called when tracking breaks
    /// or is released.
    /// </summary>
    public interface ILinkDetector
    {
        CellLink[] Detect(string str);
        void Cancel();
    }

    public struct CellLink
    {
        public ILinkAction Action;
        public ILinkAction Target => Action;
    }

    public enum EraseDisplayMode { CursorToEnd, StartToCursor, WholeScreen }
    public enum EraseLineMode { CursorToEnd, StartToCursor, WholeLine }

    public interface ILinkAction
    {
        bool IsValid { get; }
        void Invoke();
    }
}


/// <summary>
/// In TerminalScreen, Column and Row are relative to the viewport.
/// </summary>
public struct TextPosition2
{
    public int Column;
    public int Row;
    public TextPosition2(int column, int row)
    {
        Column = column;
        Row = row;
    }
    public static bool AreEqual(TextPosition2 left, TextPosition2 right)
    {
        return left.Column == right.Column && left.Row == right.Row;
    }

    public static bool AreNotEqual(TextPosition2 left, TextPosition2 right)
    {
        return !AreEqual(left, right);
    }
    public override string ToString()
        => string.Format("X={0}, Y={1}", Column, Row);
}



public struct ViewSize
{
    public int Columns;
    public int Rows;
    /// <summary>
    /// True only when both dimensions are positive.
    /// </summary>
    public bool HasArea { get { return Columns > 0 && Rows > 0; } }

    public ViewSize(int columns, int rows)
    {
        Columns = columns;
        Rows = rows;
    }

    public override string ToString() => string.Format("{0}x{1}", Columns, Rows);
}
