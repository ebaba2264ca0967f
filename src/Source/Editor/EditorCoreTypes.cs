using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

// The editor core's own contracts: what EditorDocument, its line view, the undo manager and the
// command target need from each other and from their callers. Members are the ones the callers use.

/// <summary>What a document view change asks of its presenter (FlagsEventArgs.Flags).</summary>
[Flags]
public enum FindOptions
{
    /// <summary>
    /// Each value is a distinct bit so that values can be combined; None (0) means no flag is set.
    /// </summary>
    None = 0,
    /// <summary>The caret or the selection moved (FlagsEventArgs.BoolFlagsEventArgs).</summary>
    MatchCase = 1,
    /// <summary>The line layout changed (AugmentedDocumentView).</summary>
    Backwards = 2,
    /// <summary>Bring the caret into view: a synchronous caret move, or a tracking document following its end.</summary>
    WholeWord = 4,
}

/// <summary>Where a code annotation link presents its content (SelectionChangedEventArgs3.Target).</summary>
public enum AnalysisMode
{
    None,
}

/// <summary>The scope a tokenization request belongs to (FlaggedToken.Scope); the editor passes none.</summary>
public class TokenScope
{
}

/// <summary>A language service of an editor document: tokenizer, word extents and smart indentation.</summary>
public interface IEditorBehavior
{
    ITokenizer Tokenizer { get; }
    FlaggedToken CreateTokenizationRequestTemplate();
    TextRange2 GetWordExtents(SourceCoordinates position, ConnectionState state);
    ValueOrMessage<ParametersEditHandler> HandleSmartIndentation(SourceCoordinates position, string typedText, EditingParameters parameters);
}

/// <summary>Line-level data fed by a tokenizer listener (ScanOperation.Resolve): anchors its extra tokens to a line.</summary>
public interface ISpanProvider : IVisualLine
{
    bool IsTrailing { get; }
}

/// <summary>An anchored run of extra tokens that an editor line shows.</summary>
public interface IRangeSource
{
    IHasEnabled Filter { get; }
    IEnumerable<ITokenRange> GetTokens();
}

/// <summary>A line that can build a detached copy of itself (EditorDocument's clones).</summary>
public interface IRoot
{
    IPageLoader Build();
}

/// <summary>A tab token: its width in columns (null = one column).</summary>
public interface ITabWidth
{
    int? TabWidth { get; }
}

/// <summary>How a token kind is presented.</summary>
public interface ITokenPresentation
{
    EditorCommand Category { get; }
}

/// <summary>A saved state of an undo history (UndoManager.CreateCurrentStateReference).</summary>
public interface IUndoState
{
    bool HasEditsSince { get; }
    void RevertToState();
}

/// <summary>A registered value that its owner can replace (EditorDocument's editing parameters).</summary>
public interface IParameterStore<T> : IEnumerator2<T>, IDisposable
{
    void Reset(T value);
}

/// <summary>An item placed at a position of a text whose word at that position is looked up (SourceText.AssignTokenSpans).</summary>
public interface ICaretHost
{
    SourceCoordinates Position { get; }
    TextFragment Selection { get; set; }
}

/// <summary>An edit originator that typed a single character (null when the edit was not one typed character).</summary>
public interface ICharacterSource
{
    char? Character { get; }
}

/// <summary>A numbered-line overlay model (search matches per logical line) that a document view remaps to visible lines.</summary>
public interface ILogicalNumberModel<T> : IHighlighter<T> where T : struct, Enum
{
}

/// <summary>An inline token that has an outline state (the views skip collapsed ones).</summary>
public interface IHasOutline
{
    ActivationState Outline { get; }
}

/// <summary>Turns file bytes into text and back (Utf8BomEncoding keeps a byte-order mark it found).</summary>
public interface ITextCodec
{
    IByteSource Create();
    string Decode(byte[] data, out IByteSource encoder);
}

/// <summary>The base of edit originators that are no typing (undo, redo).</summary>
public abstract class EditRequestor : IEditRequestor
{
}

/// <summary>The line-break run at the end of a wrapped visual line.</summary>
public class VirtualLineBreak : ITokenRange
{
    /// <summary>
    /// A zero length keeps the wrapped line break from taking up a text column.
    /// </summary>
    public int Length => 0;
    public ItemFlags Kind => ItemFlags.None;
    public IScope Selection => null;
}

namespace MeldeTia.Text
{
    /// <summary>Indent width and whether indenting inserts tabs (EditingParameters.Indentation).</summary>
    public struct SimpleIndentationSettings
    {
        /// <summary>
        /// A default SimpleIndentationSettings has IndentSize 0 and InsertTabs false. Because it is
        /// a struct with public fields, a copy can be changed without affecting the original.
        /// </summary>
        public int IndentSize;
        public bool InsertTabs;

        public SimpleIndentationSettings(int indentSize, bool insertTabs)
        {
            IndentSize = indentSize;
            InsertTabs = insertTabs;
        }
    }
}

/// <summary>A line of a UTF-8 byte buffer (LineSplitter.SplitLines): its number, its first byte and where its newline ends.</summary>
public struct LineInfo
{
    public readonly int LineNumber;
    /// <summary>
    /// Offset is the index of the line's first byte, so NewlinePosition minus Offset is the line's
    /// length plus one, even for the last line.
    /// </summary>
    public readonly int Offset;
    /// <summary>Offset just past the line's newline (past the end of the buffer for the last line).</summary>
    public readonly int NewlinePosition;

    public LineInfo(int lineNumber, int offset, int newlinePosition)
    {
        LineNumber = lineNumber;
        Offset = offset;
        NewlinePosition = newlinePosition;
    }
}

/// <summary>
/// Works on raw bytes and decodes nothing; callers map byte offsets to text themselves.
/// </summary>
public static class LineSplitter
{
    /// <summary>Splits UTF-8 bytes at '\n' into lines.</summary>
    public static IEnumerable<LineInfo> SplitLines(byte[] bytes)
    {
        // Line numbers count from zero, and start is the first byte of the line being scanned.
        int line = 0, start = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            // Only the '\n' byte ends a line, so a preceding '\r' stays in that line's bytes. Byte
            // 0x0A never occurs inside a multi-byte UTF-8 sequence, so splitting here cannot cut a
            // character.
            if (bytes[i] == '\n')
            {
                yield return new LineInfo(line++, start, i + 1);
                start = i + 1;
            }
        }
        yield return new LineInfo(line, start, bytes.Length + 1);
    }
}

/// <summary>Why a focusable inline element loses or takes focus (IFocusable2.SetFocus); the view passes an EmptyEditContext when an edit lands on it.</summary>
public interface FocusReason
{
}

/// <summary>An edit context as a focus reason (AugmentedDocumentView.EmptyEditContext).</summary>
public interface IEditContextFocusReason : FocusReason
{
}

/// <summary>An edit context (AugmentedDocumentView.EmptyEditContext).</summary>
public interface IEditContext
{
}

/// <summary>A line item that colours its line with a value of T (the view's segment highlights).</summary>
public interface ILineHighlight<T> : ILineItem where T : struct, Enum
{
    T Key { get; }
}

/// <summary>An edit originator whose edits are not the user's own (EditorDocument then does not mark the lines as edited by the user).</summary>
public interface IDeferredEdit : IEditRequestor
{
}
