/// <summary>
/// Formatting style of a SourcePath: Left/Posix = forward slashes, Center/Windows = drive letters and backslashes,
/// Right = detect from the path.
/// </summary>
public enum Alignment
{
	Left,
	Center,
	Right,
	Posix = Left,
	Windows = Center,
}
