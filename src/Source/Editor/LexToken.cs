/*
 * A lexed token covering Start up to but not including End, with a kind and mutable style, state
 * and nesting values. WithRange copies those three mutable values onto a token with new bounds.
 */
using System;

public struct LexToken
{
    public readonly IEditorHost2 Kind;
    public readonly int Start;
    public readonly int End;
    public Modifiers Style;
    public EditorCommand State;
    public int Nesting;

    public LexToken(IEditorHost2 kind, int start, int end, string text)
    {
        Kind = kind;
        Start = start;
        End = end;
        Style = Modifiers.None;
        State = EditorCommand.None;
        Nesting = 0;
        // Zero-length tokens, where end equals start, are accepted; only an end before the start
        // throws.
        if (end < Start)
            throw new ArgumentException("Invalid token length");
    }

    public LexToken WithRange(int start, int end, string text)
    {
        return new LexToken(Kind, start, end, text) { State = State, Nesting = Nesting, Style = Style };
    }

    public int Length
    {
        get { return End - Start; }
    }

    public string GetText(string text)
    {
        return text.Substring(Start, Length);
    }

    public override string ToString()
    {
        return string.Format("[{0}..{1}, type={2}]", Start, End, Kind);
    }

    /// <summary>
    /// Puts Nesting in the first slot of LineRange2 and turns the exclusive End into an inclusive
    /// last index, so a token 5..8 yields (Nesting, 5, 7).
    /// </summary>
    public LineRange2 ToSpan()
    {
        return new LineRange2(Nesting, Start, End - 1);
    }
}
