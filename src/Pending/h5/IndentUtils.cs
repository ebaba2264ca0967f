// Pending (H2 owns IndentUtils): the member SettingsDocument.cs uses.
public static class IndentUtils
{
	public static string GetLeadingWhitespace(string line)
	{
		int i = 0;
		while (i < line.Length && char.IsWhiteSpace(line[i]))
			i++;
		return line.Substring(0, i);
	}
}
