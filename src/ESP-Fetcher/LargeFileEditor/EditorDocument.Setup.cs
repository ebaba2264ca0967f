using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

// The other part of EditorDocument: the constructor that builds the line model over a text buffer and
// wires the buffer, the line view and the caret/selection trackers to the handlers in EditorDocument.cs, and the
// session members its contracts ask for.
public partial class EditorDocument
{
    private bool isReadOnly;

    /// <param name="host">The object that owns the document; the document attaches to its node.</param>
    /// <param name="buffer">The text; the document follows its edits.</param>
    /// <param name="trackLineMarks">Mark edited lines (and keep the marks until the buffer is saved).</param>
    /// <param name="parameterStore">Where the editing parameters come from (null = the defaults).</param>
    /// <param name="logger">Tracing of caret and edit handling (may be null).</param>
    public EditorDocument(DocumentHost host, TextBuffer buffer, bool trackLineMarks, IParameterStore<EditingParameters> parameterStore, IEnumSink<FontStyle2> logger)
        : base(host?.SystematicNode as IDocumentManager)
    {
        textBuffer = buffer;
        this.trackLineMarks = trackLineMarks;
        this.parameterStore = parameterStore;
        this.logger = logger;
        // A null store falls back to the defaults; later changes arrive through Moved, subscribed
        // at the end.
        editingParameters = parameterStore?.Current ?? EditingParameters.Default;
        lineStatistics = new LineStatistics();
        lines = new List<DocumentLine>();
        anchorRefs = new List<DocumentLine.IAnchorRef>();
        lineCollection = new LineCollection(lines);
        view = new AugmentedDocumentView(lineCollection, logger, trackLineMarks);

        _CaretPosition = new PositionTracker(view, nameof(CaretPosition));
        _SelectionStart = new PositionTracker(view, "SelectionStart");
        _SelectionEnd = new PositionTracker(view, "SelectionEnd");
        // All three trackers report to the same handlers, so caret and selection changes are
        // handled alike.
        foreach (var tracker in new[] { _CaretPosition, _SelectionStart, _SelectionEnd })
        {
            tracker.Changed += OnVisualCoordinatesChanged;
            tracker.Resolving += OnVisualPositionResolved;
        }

        // The handlers below are attached only after the line model holds the current text, so no
        // event reaches them before the first tokenization.
        FullRetokenization();

        textBuffer.SnapshotSource.Subscribe(OnEditApplied);
        textBuffer.StateChanged += OnDocumentEvent;
        textBuffer.IsEnabledChanged += OnTextSourceReset;
        view.Changed += OnViewUpdated;
        if (parameterStore != null)
            parameterStore.Moved += OnAfterEditingParameterChanged;
    }

    public int LineCount
    {
        get
        {
            // Read under a lock on lines, so the count is not taken in the middle of an update by
            // code that locks the same list.
            lock (lines)
                return lines.Count;
        }
    }

    public void SetReadOnly(bool readOnly)
    {
        // ICaretTracker.CanUndo reads this flag and reports false while the session is read-only.
        isReadOnly = readOnly;
    }

    /// <summary>Whether the text may be edited through the caret (false once the session is read-only).</summary>
    bool ICaretTracker.CanUndo() => !isReadOnly;

    IEditorBehavior IEditingHost.Language => Language;

    public void Close()
    {
        Dispose();
    }

    private partial class DocumentLine
    {
        /// <summary>An anchor that a tokenizer listener placed on a line (re-created on each tokenization of the line).</summary>
        public interface IAnchorRef : ISpanBoundary
        {
        }
    }
}
