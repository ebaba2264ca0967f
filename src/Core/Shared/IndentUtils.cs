/// <summary>Helpers for line indentation and tab stops.</summary>
public static class IndentUtils
{
    /// <summary>Returns the spaces and tabs at the start of <paramref name="line"/> ("" for null).</summary>
    public static string GetLeadingWhitespace(string line)
    {
        if (line == null)
            return "";
        int i = 0;
        while (i < line.Length && (line[i] == ' ' || line[i] == '\t'))
            i++;
        return line.Substring(0, i);
    }

    /// <summary>Width of a tab at <paramref name="column"/>: the number of columns to the next multiple of <paramref name="tabSize"/>.</summary>
    public static int GetPaddingToTabStop(int column, int tabSize)
    {
        if (tabSize <= 0)
            return 1;
        return tabSize - column % tabSize;
    }
}
