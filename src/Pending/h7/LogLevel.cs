// Pending (H7): minimal version of H2's LogLevel (the values callers use); the lead merges it.
public enum LogLevel
{
    Debug,
    Info,
    Warning,
}
