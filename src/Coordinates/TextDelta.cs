/// <summary>
/// An offset between two positions. With LineDelta at zero, CharDelta is a relative column shift;
/// otherwise it is the absolute column on the destination line. Addition follows the same rule, so
/// (0, 4) + (2, 1) gives (2, 1), while (2, 1) + (0, 4) gives (2, 5).
/// </summary>
public struct TextDelta
{
    public int LineDelta;
    public int CharDelta;

    public TextDelta(int lineDelta, int charDelta)
    {
        this.LineDelta = lineDelta;
        this.CharDelta = charDelta;
    }

    public static TextDelta operator +(TextDelta cd1, TextDelta cd2)
    {
        if (cd2.LineDelta == 0)
            return new TextDelta() { LineDelta = cd1.LineDelta, CharDelta = cd1.CharDelta + cd2.CharDelta };
        else
            return new TextDelta() { LineDelta = cd1.LineDelta + cd2.LineDelta, CharDelta = cd2.CharDelta };
    }
    public override string ToString()
    {
        if (this.LineDelta == 0)
            return string.Format("{0}{1} chars", this.CharDelta > 0 ? "+" : "", this.CharDelta);
        return string.Format("{0}{1} lines, character {2}", this.LineDelta > 0 ? "+" : "", this.LineDelta, this.CharDelta);
    }
    public bool IsZero
    {
        get { return this.LineDelta == 0 && this.CharDelta == 0; }
    }
}
