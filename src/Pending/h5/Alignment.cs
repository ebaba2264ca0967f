// Pending (H6 owns Alignment): the members SettingsDocument.cs's SourcePath and SettingsFiles.cs use (Left = Posix paths, Center = Windows paths, Right = detect).
public enum Alignment
{
	Left,
	Center,
	Right,
	Posix = Left,
	Windows = Center,
}
