using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Builds indented text line by line (JSON output, settings documents).
/// </summary>
public class IndentedWriter
{
	readonly List<string> _Lines = new List<string>();
	int _Indent;

	/// <summary>
	/// Starts a new line at the current indentation.
	/// </summary>
	public void AppendLine(string text)
	{
		_Lines.Add(new string('\t', _Indent) + text);
	}

	/// <summary>
	/// Appends text to the last line (starts the first line if there is none).
	/// </summary>
	public void AppendToLastLine(string text)
	{
		if (_Lines.Count == 0)
			AppendLine(text);
		else
			_Lines[_Lines.Count - 1] += text;
	}

	/// <summary>
	/// Indents the lines started until the returned object is disposed.
	/// </summary>
	public IDisposable Indent()
	{
		_Indent++;
		return new ActionDisposable(() => _Indent--);
	}

	public string[] GetLines()
	{
		return _Lines.ToArray();
	}

	public string GetText()
	{
		return string.Join(Environment.NewLine, _Lines);
	}

	/// <summary>
	/// Writes the lines as UTF-8 text, leaving the stream open.
	/// </summary>
	public void WriteTo(Stream stream)
	{
		using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
		{
			foreach (var line in _Lines)
				writer.WriteLine(line);
		}
	}
}
