using System;

/// <summary>
/// Options for writing a settings document (SettingsDocument.WriteTo/SaveToFile).
/// </summary>
[Flags]
public enum ScanOptions
{
	/// <summary>
	/// Without IgnoreCase, entries are written in the order the section holds them.
	/// </summary>
	None = 0,
	/// <summary>
	/// Sort the entries of each section by name, ignoring case.
	/// </summary>
	IgnoreCase = 1,
}
