/*
 * A line-range edit that replaces lines Start up to End, with End excluded, by Lines; Start equal
 * to End is a pure insert, and End int.MaxValue marks the whole-document edit that
 * EditMerger.MergeEdits short-circuits.
 */
using System;
using ZalmeZa.Documents;

public struct TextEdit3
{
	public DocumentPath Document;
	public int          Start;
	public int          End;
	public string[]     Lines;
	/// <summary>
	/// For a whole-document edit this is near int.MaxValue rather than the actual line count.
	/// </summary>
	public int          RemovedLineCount    => End - Start;
	/// <summary>
	/// Reading this with null Lines throws, so callers can use Validate first.
	/// </summary>
	public int          InsertedLineCount => Lines.Length;

	public TextEdit3(DocumentPath path, int start, int end, string[] newText)
	{
		Document = path;
		Start = start;
		End = end;
		Lines = newText;
	}

	public override string ToString()
	{
		if (Start == End)
			return string.Format("Insert {0} lines @{1}", Lines?.Length, Start);
		return string.Format("{0}..{1} => {2} lines", Start, End, Lines?.Length);
	}

	public TextEdit3 Validate()
	{
		if (Lines == null)
			throw new Exception("Invalid edit request");
		return this;
	}

	public static TextEdit3 ForWholeDocument(DocumentPath path, string[] newText) => new TextEdit3(path, 0, int.MaxValue, newText);
}
