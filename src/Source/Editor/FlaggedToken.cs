/*
 * Pairs a token's text and offset with a category, scope, flags and document path that are fixed
 * at construction. Text and Offset stay writable afterwards, and Path is virtual so a subclass can
 * return a path other than the stored one.
 */
using System;
using ZalmeZa.Documents;

public class FlaggedToken
{
    public string Text;
    public int Offset;
    public readonly IHasIcon Category;
    public readonly TokenScope Scope;
    public readonly TextFlags Flags;
    private readonly DocumentPath _path;

    public FlaggedToken(string text, int offset, IHasIcon category, TokenScope scope, TextFlags flags, DocumentPath path)
    {
        Text = text;
        Offset = offset;
        Category = category;
        Scope = scope;
        Flags = flags;
        _path = path;
    }

    public virtual DocumentPath Path
    {
        get { return _path; }
    }

    /// <summary>
    /// Tests for any overlapping bit, so a mask of several flags matches when just one of them is
    /// set.
    /// </summary>
    public bool HasFlag(TextFlags flag)
    {
        return (Flags & flag) != 0;
    }
}
