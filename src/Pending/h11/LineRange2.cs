// Pending (H11): copy of the declaration in Sources/Backend/BackEnd/Infrastructure/StackTrace.cs (out of the build); delete when it is in.
public struct LineRange2
{
	public readonly int EndLine;
	public readonly int StartLine;
	public readonly int Depth;

	public LineRange2(int startLine, int endLine, int depth)
	{
		StartLine = startLine;
		EndLine = endLine;
		Depth = depth;
	}

	public LineRange2 WithEndLine(int endLine)
	{
		return new LineRange2(StartLine, endLine, Depth);
	}
}
