/*
 * Plain data holders for diagnostics and outlines. A source issue carries a zero-based line, an
 * optional column, a message and notes, and can later have a result attached; the value result
 * wraps an outline node. The remaining types carry a session handle, a text position, a label
 * attribute, a line range with depth, an outline entry and a titled section.
 */
using System;
using ZalmeZa.Editor.Coordinates;

public class ContextCarrier : ContextBase
{
	public readonly IEnumerableSource Source;

	public ContextCarrier(IEnumerableSource source)
	{
		Source = source;
	}
}

public abstract class ContextBase
{
}

public class SourceIssue
{
	public int LineIndex;
	public int? Column;
	public string Message;
	public string[] Notes;
	ResultBase _result;

	/// <summary>
	/// Outside code can only change this through SetResult, which is virtual so a subclass can act
	/// when a result arrives.
	/// </summary>
	public ResultBase Result
	{
		get
		{
			return _result;
		}
		private set
		{
			_result = value;
		}
	}

	public SourceIssue(int lineIndex, int? column, string message, string[] notes)
	{
		LineIndex = lineIndex; Column = column; Message = message; Notes = notes;
	}

	public override string ToString()
	{
		return string.Format("{0} @Line {1}", Message, LineIndex + 1);
	}

	public virtual void SetResult(ResultBase Result)
	{
		this.Result = Result;
	}
}

public abstract class ResultBase
{
	public class ValueResult : ResultBase
	{
		public readonly OutlineNode Value;

		public ValueResult(OutlineNode value)
		{
			Value = value;
		}
	}
}

public class Session
{
	public readonly ISessionProvider Handle;

	public Session(ISessionProvider handle)
	{
		Handle = handle;
	}
}

public struct TextPosition
{
	public SourceDocument Anchor;
	public int Offset;

	public TextPosition(string path, int offset)
	{
		// The anchor is always built with -1 as its second argument; only the path comes from the
		// caller.
		Anchor = new SourceDocument(path, -1);
		Offset = offset;
	}
}

public class LabelAttribute3 : Attribute
{
	public readonly string Label;

	public LabelAttribute3(string label)
	{
		Label = label;
	}
}

public struct LineRange2
{
	/// <summary>
	/// EndLine is declared before StartLine, but the constructor takes the start first.
	/// </summary>
	public readonly int EndLine;
	public readonly int StartLine;
	public readonly int Depth;

	public LineRange2(int startLine, int endLine, int depth)
	{
		StartLine = startLine;
		EndLine = endLine;
		Depth = depth;
	}

	/// <summary>
	/// Returns a new range that keeps the start line and depth; this value is left unchanged.
	/// </summary>
	public LineRange2 WithEndLine(int endLine)
	{
		return new LineRange2(StartLine, endLine, Depth);
	}
}

public struct OutlineNode2
{
	public readonly string Name;
	public readonly string Text;
	public readonly SourceCoordinates Coordinates;
	public readonly LineRange2 Range;
	public readonly bool IsReadOnly;

	public OutlineNode2(string name, string text, SourceCoordinates coordinates, LineRange2 range, bool isReadOnly)
	{
		Name = name;
		Text = text;
		Coordinates = coordinates;
		Range = range;
		IsReadOnly = isReadOnly;
	}
}

public class SectionOwner
{
	public readonly TextRange2 Section;
	public readonly string Title;

	public SectionOwner(TextRange2 section, string title)
	{
		Section = section;
		Title = title;
	}
}
