using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa.Documents;

/// <summary>A search in one file: its matches, one <see cref="TextFragment"/> each (shown by the search results window).</summary>
public class ResultSetOperation : INamedEntity
{
	readonly TextFragment[] _Segments;

	public ResultSetOperation(string name, DocumentPath path, TextFragment[] segments)
	{
		Name = name;
		Path = path;
		_Segments = segments;
	}

	public string Name { get; }
	public DocumentPath Path { get; }

	public TextFragment[] GetSegments() => _Segments;

	/// <summary>Finds every occurrence of the text in the file (ignoring case); lines longer than 1000 characters are not quoted.</summary>
	public static ResultSetOperation FindInFile(DocumentPath path, string text)
	{
		var lines = File.ReadAllLines(path.FullPath);
		var matches = new List<TextFragment>();
		for (int line = 0; line < lines.Length; line++)
			for (int offset = lines[line].IndexOf(text, StringComparison.OrdinalIgnoreCase); offset >= 0 && text.Length > 0; offset = lines[line].IndexOf(text, offset + text.Length, StringComparison.OrdinalIgnoreCase))
				matches.Add(new TextFragment { Line = line, StartOffset = offset, Length = text.Length, Text = lines[line].Length > 1000 ? null : lines[line] });
		return new ResultSetOperation(string.Format("Find \"{0}\" in {1}", text, path.FileName), path, matches.ToArray());
	}
}
