// Pending (H6 owns ScanOptions): the members SettingsDocument.cs (which holds StagedTask, OptionAttribute) uses.
[System.Flags]
public enum ScanOptions
{
	None = 0,
	IgnoreCase = 1,
}
