// Pending (H6): minimal version of the H2 type, with the values SettingsDocument.cs and Errors.cs use.
public enum LogLevel
{
    Debug,
    Info,
    Warning,
}
