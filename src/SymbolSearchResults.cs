using System;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

/// <summary>A file with symbol search hits, and when it was last changed.</summary>
public class ResultDocument
{
	public readonly DocumentPath Path;
	public readonly DateTime Timestamp;

	public ResultDocument(DocumentPath path, DateTime timestamp)
	{
		Path = path;
		Timestamp = timestamp;
	}
}

/// <summary>One symbol search hit: the symbol's name, the quoted line, where it is and its icon.</summary>
public class EditorAwareQueryResult
{
	public FileKey Item;
	public TextFragment Return;
	public object Icon;
	public ResultDocument File;
	public SourceCoordinates Position;
}

/// <summary>The hits of one symbol.</summary>
public class EditorAwareQueriesGroup
{
	public readonly EditorAwareQueryResult[] Results;

	public EditorAwareQueriesGroup(EditorAwareQueryResult[] results)
	{
		Results = results;
	}
}

/// <summary>All the hits shown by the symbol results window, grouped by symbol (its "view tree" export).</summary>
public class AllResultsPackage : AnnotationUpdate
{
	public readonly string Title;
	public readonly EditorAwareQueriesGroup[] Groups;

	public AllResultsPackage(string title, EditorAwareQueriesGroup[] groups)
	{
		Title = title;
		Groups = groups;
	}
}
