/*
 * View entries count as equal only when document, name, kind, section, line and offset all match.
 * Section entries are visible only for a valid, non-empty section. A coverage report bundles
 * arrays of these with a summary, and line spans and callback holders carry link and action data.
 */
using System;
using ZalmeZa.Documents;

public struct ViewEntry
{
	public DocumentPath Document;
	public TextRange2 Section;
	public uint Offset;
	public int Line;
	public string Name;
	public LineEnding Kind;
	public bool IsHidden;
	public object Data;

	public override string ToString()
	{
		return Name;
	}

	/// <summary>
	/// Line and Offset are left out of the hash, so entries that differ only there share a hash
	/// code yet still compare unequal; this stays consistent with Equals. Document is mixed in only
	/// when valid and Name only when non-null.
	/// </summary>
	public override int GetHashCode()
	{
		int hash = Kind.GetHashCode();
		if (Document.IsValid)
			hash ^= Document.GetHashCode();
		if (Name != null)
			hash ^= Name.GetHashCode();
		hash ^= Section.GetHashCode();
		return hash;
	}

	/// <summary>
	/// IsHidden and Data take no part in equality.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (!(obj is ViewEntry))
			return false;

		ViewEntry other = (ViewEntry)obj;
		if (other.Document != Document)
			return false;
		if (other.Name != Name)
			return false;
		if (other.Kind != Kind)
			return false;
		if (!other.Section.Equals(Section))
			return false;
		if (!other.Line.Equals(Line))
			return false;
		if (!other.Offset.Equals(Offset))
			return false;
		return true;
	}

	/// <summary>
	/// The struct is copied first, so the original entry keeps its section.
	/// </summary>
	public ViewEntry WithSection(TextRange2 section)
	{
		ViewEntry copy = this;
		copy.Section = section;
		return copy;
	}
}

public struct SectionEntry2
{
	public TextRange2 Section;
	public string Key;
	public string Text;
	public SectionSource Source;
	public bool IsExpanded;
	public bool IsEnabled;

	public bool IsVisible => Section.IsValid && !Section.IsEmpty;

	public override string ToString()
	{
		return string.Format("{0} = {1}", Section, Key);
	}
}

public class CoverageReport
{
	public bool HasErrors;
	public ViewEntry[] Files;
	public string Summary;
	public Suggestion[] Entries;
	public SectionEntry2[] Sections;
}

public struct LineSpan
{
	public int LineNumber;
	public int Start;
	public int Length;
	public TerminalScreen.ILinkAction Kind;

	public override string ToString()
	{
		return string.Format("L{0}: {1}..{2}", LineNumber, Start, Start + Length);
	}

	public LineSpan(int lineNumber, int start, int length, TerminalScreen.ILinkAction kind)
	{
		LineNumber = lineNumber;
		Start = start;
		Length = length;
		Kind = kind;
	}
}

public class CallbackHolder
{
	public string Label;
	public Action Callback;
	public SwitchState2 Source;
	public object Tag;
}
