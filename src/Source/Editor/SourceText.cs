/*
 * Holds source text both as a string and as UTF-8 bytes, and translates between character offsets,
 * byte offsets and line and column coordinates. HasMultiByteChars is computed once in the
 * constructor; when it is false, byte and char offsets are treated as equal and conversions are
 * skipped. Line-based methods rescan the string for '\n' from the start on each call, while
 * byte-based methods work on Utf8Bytes. MapToCoordinates sorts keyed offsets and walks the lines
 * once, and AssignTokenSpans gives each caret the identifier run that follows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;

public class SourceText
{
    public readonly string Text;
    public readonly byte[] Utf8Bytes;
    public readonly bool HasMultiByteChars;

    /// <summary>
    /// Yields each line without its '\n' or a trailing '\r', with a zero-based number and the char
    /// offset where it starts. A final newline produces no empty last line, and empty text yields
    /// nothing.
    /// </summary>
    public IEnumerable<LineInfo> Lines()
    {
        int lineNumber = 0;
        int offset = 0;
        while (offset < Text.Length)
        {
            int end = Text.IndexOf('\n', offset);
            if (end == -1)
                end = Text.Length;

            int length = end - offset;
            // The end > 0 check keeps Text[end - 1] in range when the text begins with '\n'.
            if (end > 0 && Text[end - 1] == '\r')
                length--;

            yield return new LineInfo(Text.Substring(offset, length), lineNumber, offset);

            offset = end + 1;
            lineNumber++;
        }
    }

    /// <summary>
    /// Returns the number of the first segment whose NewlinePosition lies after offset, or -1 when
    /// none does. Segments are split from Utf8Bytes rather than from Text.
    /// </summary>
    public int FindEntryForOffset(int offset)
    {
        foreach (global::LineInfo line in EnumerateSegments())
        {
            if (offset < line.NewlinePosition)
                return line.LineNumber;
        }
        return -1;
    }

    public IEnumerable<global::LineInfo> EnumerateSegments()
    {
        return LineSplitter.SplitLines(Utf8Bytes);
    }

    public SourceText(string text)
    {
        Text = text;
        Utf8Bytes = Encoding.UTF8.GetBytes(text);
        HasMultiByteChars = Utf8Bytes.Length != Text.Length;
    }

    /// <summary>
    /// When the bytes start with a UTF-8 BOM, Text skips those three bytes but Utf8Bytes keeps
    /// them.
    /// </summary>
    public SourceText(byte[] bytes)
    {
        Utf8Bytes = bytes;
        if (HasUtf8Bom)
            Text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        else
            Text = Encoding.UTF8.GetString(bytes);
        // With a BOM the byte array is three entries longer than the text, so HasMultiByteChars is
        // true even for pure ASCII and conversions run.
        HasMultiByteChars = Utf8Bytes.Length != Text.Length;
    }

    /// <summary>
    /// Converts a byte offset to a char offset. Utf8Utilities.ShiftOffsetsDown works on an array,
    /// so the offset is wrapped in a one-element array.
    /// </summary>
    public int ToSourceOffset(int offset)
    {
        if (!HasMultiByteChars)
            return offset;

        int[] offsets = new int[] { offset };
        Utf8Utilities.ShiftOffsetsDown(Utf8Bytes, offsets);
        return offsets[0];
    }

    public string GetUtf8Substring(int start, int length)
    {
        // Negative or out-of-range arguments return null instead of throwing. Because start must
        // be below the byte length, a zero-length request at the very end also returns null.
        if (start < 0 || start >= Utf8Bytes.Length || length < 0 || start + length > Utf8Bytes.Length)
            return null;
        return Encoding.UTF8.GetString(Utf8Bytes, start, length);
    }

    public bool HasUtf8Bom
    {
        get { return Utf8Bytes.Length >= 3 && Utf8Bytes[0] == 0xEF && Utf8Bytes[1] == 0xBB && Utf8Bytes[2] == 0xBF; }
    }

    /// <summary>
    /// Converts a char offset to a byte offset by counting the UTF-8 bytes of the preceding text,
    /// plus 3 for a BOM; for text "éa", offset 1 gives 2. Offsets past Text.Length come back
    /// unchanged.
    /// </summary>
    public int ToUtf8Offset(int offset)
    {
        if (!HasMultiByteChars)
            return offset;

        if (offset <= Text.Length)
        {
            offset = Encoding.UTF8.GetByteCount(Text.Substring(0, offset));
            if (HasUtf8Bom)
                offset += 3;
        }
        return offset;
    }

    /// <summary>
    /// Returns the char offset where the zero-based line starts. A negative line or one past the
    /// last line yields Text.Length.
    /// </summary>
    public int GetLineStartOffset(int line)
    {
        int lineNumber = 0;
        int offset = 0;
        while (offset < Text.Length)
        {
            int next = Text.IndexOf('\n', offset);
            if (next == -1)
                next = Text.Length;
            else
                next++;

            if (line == lineNumber)
                return offset;

            offset = next;
            lineNumber++;
        }
        return Text.Length;
    }

    /// <summary>
    /// Adds the column to the line start and then converts to bytes, so the result is a byte offset
    /// whenever HasMultiByteChars is true.
    /// </summary>
    public int ToOffset(SourceCoordinates coordinates)
    {
        int offset = GetLineStartOffset(coordinates.Line) + coordinates.CharOffset;
        return ToUtf8Offset(offset);
    }

    public static SourceText FromFile(string path)
    {
        return new SourceText(File.ReadAllBytes(path));
    }

    public List<KeyedItem<CoordinateMark, T>> MapToCoordinates<T>(List<KeyedItem<int, T>> items, DisplayMode mode, Predicate<T> filter = null)
    {
        // Sorts the caller's list in place, so the loop below can advance through lines and items
        // together in a single pass.
        items.Sort((x, y) => x.Key.CompareTo(y.Key));

        List<KeyedItem<CoordinateMark, T>> result = new List<KeyedItem<CoordinateMark, T>> { Capacity = items.Count };
        int[] offsets = new int[items.Count];
        for (int i = 0; i < items.Count; i++)
            offsets[i] = items[i].Key;

        // Keys are shifted from byte to char offsets only when mode is 0; in any other mode they
        // are used as char offsets.
        if (HasMultiByteChars && mode == 0)
            Utf8Utilities.ShiftOffsetsDown(Utf8Bytes, offsets);

        int index = 0;
        int lineNumber = 0;
        int lineStart = 0;
        while (lineStart < Text.Length)
        {
            int lineEnd = Text.IndexOf('\n', lineStart);
            int nextLineStart;
            if (lineEnd == -1)
                lineEnd = nextLineStart = Text.Length;
            else
                nextLineStart = lineEnd + 1;

            // Items at or before this line's '\n' belong to it, and an offset on the newline
            // itself gets a column equal to the line length.
            while (index < items.Count && offsets[index] <= lineEnd)
            {
                SourceCoordinates coordinates = new SourceCoordinates(lineNumber, offsets[index] - lineStart);
                // When filter accepts the value, the column is moved past the token that starts at
                // that offset, measured by Tokenizer.ScanTokenLength.
                if (filter != null && filter(items[index].Value))
                    coordinates = coordinates.AddChars(Tokenizer.ScanTokenLength(Text, offsets[index]));

                result.Add(new KeyedItem<CoordinateMark, T>(new CoordinateMark(coordinates, offsets[index]), items[index].Value));
                index++;
            }

            if (index >= items.Count)
                break;

            lineStart = nextLineStart;
            lineNumber++;
        }

        // An offset equal to Text.Length reaches this point only when the text ends with '\n' or
        // is empty, and it is placed at column 0 of the next line. Offsets beyond Text.Length get
        // no entry, so the result can be shorter than the input.
        while (index < items.Count && offsets[index] == Text.Length)
        {
            SourceCoordinates coordinates = new SourceCoordinates(lineNumber, 0);
            result.Add(new KeyedItem<CoordinateMark, T>(new CoordinateMark(coordinates, offsets[index]), items[index].Value));
            index++;
        }

        return result;
    }

    /// <summary>
    /// Uses each item's Count as its offset and writes the mapped coordinates back through
    /// Position.
    /// </summary>
    public void MapToCoordinates(IEnumerable<ICountable> items, DisplayMode mode)
    {
        List<KeyedItem<int, ICountable>> keyed = items.Select(item => new KeyedItem<int, ICountable>(item.Count, item)).ToList();
        foreach (KeyedItem<CoordinateMark, ICountable> item in MapToCoordinates(keyed, mode, null))
        {
            item.Value.Position = item.Key.Coordinates;
        }
    }

    /// <summary>
    /// Sorts carets by line, then by column, and shares one index across the walk through the
    /// lines. A caret whose line lies past the end of the text never receives a selection.
    /// </summary>
    public void AssignTokenSpans(IEnumerable<ICaretHost> carets)
    {
        ICaretHost[] sorted = carets.OrderBy(c => c.Position.Line).ThenBy(c => c.Position.CharOffset).ToArray();
        int index = 0;
        foreach (LineInfo line in Lines())
        {
            for (; index < sorted.Length; index++)
            {
                SourceCoordinates position = sorted[index].Position;
                if (position.Line < line.LineNumber)
                    continue;
                if (position.Line > line.LineNumber)
                    break;

                // The scan starts one character after the caret, clamped to the last character,
                // and stops at the first non-identifier. On "abc d", a caret at 0 gets length 3;
                // on an empty line end is -1 and the length is 0.
                int end = Math.Min(position.CharOffset + 1, line.Text.Length - 1);
                for (; end >= 0 && end < line.Text.Length; end++)
                {
                    if (!Tokenizer.IsIdentifierChar(line.Text[end]))
                        break;
                }

                sorted[index].Selection = new TextFragment
                {
                    Line = line.LineNumber,
                    StartOffset = position.CharOffset,
                    Length = Math.Max(0, end - position.CharOffset),
                    Text = line.Text
                };
            }
        }
    }

    /// <summary>
    /// lineStart and position are byte offsets into Utf8Bytes. The line runs up to the next '\n'
    /// byte, searched from position, or from lineStart when position is negative.
    /// </summary>
    public string GetDisplayLine(int lineStart, int position, Tokenizer tokenizer)
    {
        if (lineStart < 0)
            return "";

        int end = position < 0 ? lineStart : position;
        while (end < Utf8Bytes.Length && Utf8Bytes[end] != 10)
            end++;

        string line = Encoding.UTF8.GetString(Utf8Bytes, lineStart, end - lineStart);

        // Turns the byte distance into a char count by stepping over whole UTF-8 sequences. A
        // reported length below 1 still advances one byte, so the loop always ends.
        int charIndex = 0;
        if (position > lineStart && position < Utf8Bytes.Length)
        {
            int byteCount = position - lineStart;
            int consumed = 0;
            while (consumed < byteCount)
            {
                int sequenceLength = Utf8Utilities.GetUtf8SequenceLength(Utf8Bytes[lineStart + consumed]);
                consumed += Math.Max(1, sequenceLength);
                charIndex++;
            }
        }

        // Returns the trimmed text up to the first token that starts after the caret character, or
        // the whole trimmed line if no token does.
        Tokenizer.TokenKind kind = Tokenizer.TokenKind.Whitespace;
        Tokenizer.Token[] tokens = tokenizer.Tokenize(line, ref kind, 0);
        for (int i = 0; i < tokens.Length; i++)
        {
            if (tokens[i].Start > charIndex)
                return line.Substring(0, tokens[i].Start).Trim();
        }
        return line.Trim();
    }

    public struct LineInfo
    {
        public readonly string Text;
        public readonly int LineNumber;
        public readonly int Offset;

        public LineInfo(string text, int lineNumber, int offset)
        {
            Text = text;
            LineNumber = lineNumber;
            Offset = offset;
        }
    }

    public struct KeyedItem<TKey, TValue>
    {
        public readonly TKey Key;
        public readonly TValue Value;

        public KeyedItem(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }

    public struct CoordinateMark
    {
        public SourceCoordinates Coordinates;
        /// <summary>
        /// Holds the offset the coordinates were derived from, after any byte-to-char shift.
        /// </summary>
        public int Index;

        public CoordinateMark(SourceCoordinates coordinates, int index)
        {
            Coordinates = coordinates;
            Index = index;
        }
    }
}
