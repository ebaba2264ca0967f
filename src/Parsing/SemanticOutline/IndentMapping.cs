using System.Text;
using MeldeTia.Text;

// Re-indents snippet lines for the place they are merged into: the indentation of the snippet's node (From)
// is replaced by the indentation of the node it goes next to (To); the deeper indentation of the lines
// below it is rewritten with tabs or spaces as the target file's indentation settings say.
public class IndentMapping
{
	public readonly string From;
	public readonly string To;

	public IndentMapping(string from, string to)
	{
		From = from ?? "";
		To = to ?? "";
	}

	public string[] ConvertLines(string[] lines, SimpleIndentationSettings indentation)
	{
		var result = new string[lines.Length];
		for (int i = 0; i < lines.Length; i++)
			result[i] = ConvertLine(lines[i], indentation);
		return result;
	}

	string ConvertLine(string line, SimpleIndentationSettings indentation)
	{
		if (string.IsNullOrWhiteSpace(line))
			return "";
		var rest = line.StartsWith(From) ? line.Substring(From.Length) : line.TrimStart(' ', '\t');
		var extra = IndentUtils.GetLeadingWhitespace(rest);
		return To + Reindent(extra, indentation) + rest.Substring(extra.Length);
	}

	static string Reindent(string whitespace, SimpleIndentationSettings indentation)
	{
		int size = indentation.IndentSize > 0 ? indentation.IndentSize : 4;
		int column = 0;
		foreach (char c in whitespace)
			column = c == '\t' ? column + IndentUtils.GetPaddingToTabStop(column, size) : column + 1;
		if (!indentation.InsertTabs)
			return new string(' ', column);
		var sb = new StringBuilder();
		sb.Append('\t', column / size);
		sb.Append(' ', column % size);
		return sb.ToString();
	}
}
