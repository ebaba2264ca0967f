// Pending (H6): minimal version of the H2 type, with the value ILogger.OpenActivity uses.
public enum SerializeOptions
{
    None = 0,
}
