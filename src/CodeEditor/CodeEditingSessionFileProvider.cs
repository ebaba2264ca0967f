/*
 * Pairs a text span with an optional replacement string and builds such edits from a syntax item's
 * Owner range, choosing the shape by TokenKind. Number edits run from the item's start to a
 * terminator, position or line bound and usually replace with ";". Ident edits run forward from
 * the item's start, and Keyword edits run back to the item's end. An invalid span, as in Empty,
 * marks an edit that could not be built, and callers test it through IsInvalid.
 */
using System;
using ZalmeZa.Editor.Coordinates;

public struct TextEditRange
{
    public TextRange2 Span;
    public readonly string Replacement;

    public TextEditRange(TextRange2 span, string replacement = null)
    {
        Span = span;
        Replacement = replacement;
    }

    public bool IsInvalid => !Span.IsValid;

    public TextEditRange(SourceCoordinates start, SourceCoordinates end)
    {
        Span = new TextRange2(start, end);
        Replacement = null;
    }

    /// <summary>
    /// String and Number both give the item's whole Owner span with no replacement; any other kind
    /// throws.
    /// </summary>
    public static TextEditRange CreateForExport(ISyntaxItem item, TokenKind kind)
    {
        if (kind == TokenKind.String)
            return new TextEditRange(item.Owner, null);
        if (kind == TokenKind.Number)
            return new TextEditRange(item.Owner, null);
        throw new NotImplementedException($"{item.GetType()} does not implement export to {kind}");
    }

    public static TextEditRange? CreateForRange(ISyntaxItem item, TokenKind kind, SourceCoordinates identifierEnd, SourceCoordinates tailStart, SourceCoordinates terminator)
    {
        if (kind == TokenKind.Number)
        {
            // With no valid terminator this returns whatever item.Lookup gives for String, not a
            // Number-shaped edit.
            if (!terminator.Valid)
                return item.Lookup(TokenKind.String);
            return new TextEditRange(new TextRange2(item.Owner.Start, terminator), ";");
        }
        if (kind == TokenKind.Ident)
            return new TextEditRange(item.Owner.Start, identifierEnd.WithCharDelta(1));
        if (kind == TokenKind.Keyword)
            return new TextEditRange(tailStart, item.Owner.End);
        return null;
    }

    public static TextEditRange? CreateLimited(ISyntaxItem item, TokenKind kind, int leadingLines, int trailingLines)
    {
        var span = item.Owner;
        if (kind == TokenKind.Number)
        {
            if (leadingLines <= 0)
                return new TextEditRange(TextRange2.Invalid, null);
            return new TextEditRange(new TextRange2(span.Start, new SourceCoordinates(span.Start.Line + leadingLines - 1, int.MaxValue)), ";");
        }
        if (kind == TokenKind.Ident)
        {
            if (leadingLines <= 0)
                return new TextEditRange(TextRange2.Invalid, null);
            return new TextEditRange(span.Start, new SourceCoordinates(span.Start.Line + leadingLines - 1, int.MaxValue));
        }
        if (kind == TokenKind.Keyword)
        {
            if (trailingLines <= 0)
                return new TextEditRange(TextRange2.Invalid, null);
            return new TextEditRange(new SourceCoordinates(span.End.Line - trailingLines + 1, 0), span.End);
        }
        return null;
    }

    public static TextEditRange CreateFromPosition(ISyntaxItem item, TokenKind kind, SourceCoordinates position, string replacement)
    {
        var span = item.Owner;
        int leadingLines = position.Line - span.Start.Line + 1;
        int trailingLines = span.End.Line - position.Line + 1;
        if (kind == TokenKind.Number)
        {
            if (leadingLines <= 0 || !position.Valid)
                return new TextEditRange(TextRange2.Invalid, null);
            return new TextEditRange(new TextRange2(span.Start, position), replacement);
        }
        if (kind == TokenKind.Ident)
        {
            if (leadingLines <= 0)
                return new TextEditRange(TextRange2.Invalid, null);
            // Here the end line equals position.Line, so the character offset of the position is
            // ignored and the replacement is dropped.
            return new TextEditRange(span.Start, new SourceCoordinates(span.Start.Line + leadingLines - 1, int.MaxValue));
        }
        if (kind == TokenKind.Keyword)
        {
            if (trailingLines <= 0)
                return new TextEditRange(TextRange2.Invalid, null);
            return new TextEditRange(new SourceCoordinates(span.End.Line - trailingLines + 1, 0), span.End);
        }
        if (kind == TokenKind.String)
            return new TextEditRange(span.Start, new SourceCoordinates(span.End.Line, int.MaxValue));
        return new TextEditRange(TextRange2.Invalid, null);
    }

    public static readonly TextEditRange Empty = new TextEditRange(TextRange2.Invalid, null);
}
