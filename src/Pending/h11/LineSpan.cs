// Pending (H11): copy of the declaration in Sources/Backend/BackEnd/Infrastructure/ViewEntry.cs (out of the build); delete when it is in.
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
