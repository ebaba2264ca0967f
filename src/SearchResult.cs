// The header PackageWriter writes in front of a package: its kind, names and texts, the longest path inside
// (MaxPathLength, filled in by WritePackage), an offset and the source it came from.
public class SearchResult
{
	public int Location;
	public string Line;
	public string File;
	public string Match;
	public string Context;
	public int MaxPathLength;
	/// <summary>
	/// Offset is 64-bit, so unlike Location it can hold values past int.MaxValue.
	/// </summary>
	public long Offset;
	public int Source;
}
