using System;
using System.IO;
using System.Text;

// Pending (H6 owns IndentedWriter): the members SettingsDocument.cs uses.
public class IndentedWriter
{
	readonly StringBuilder _Text = new StringBuilder();
	int _Depth;

	public void AppendLine(string line) => _Text.Append(' ', _Depth * 4).Append(line).Append('\n');

	public IDisposable Indent()
	{
		_Depth++;
		return new ActionDisposable(() => _Depth--);
	}

	public void WriteTo(Stream stream)
	{
		var bytes = Encoding.UTF8.GetBytes(_Text.ToString());
		stream.Write(bytes, 0, bytes.Length);
	}
}
