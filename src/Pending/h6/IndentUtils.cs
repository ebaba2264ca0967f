// Pending (H6): minimal version of the H2 type, with the member SettingsDocument.cs uses.
public static class IndentUtils
{
    /// <summary>
    /// Returns the spaces and tabs at the start of the line.
    /// </summary>
    public static string GetLeadingWhitespace(string line)
    {
        int i = 0;
        while (i < line.Length && (line[i] == 0x20 || line[i] == 0x09))
            i++;
        return line.Substring(0, i);
    }
}
