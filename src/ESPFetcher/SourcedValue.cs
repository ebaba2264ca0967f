/// <summary>
/// A read-only name, source string and untyped value; ToString returns only the name, so displays
/// show the name alone.
/// </summary>
public struct SourcedValue
{
    public readonly string Name;
    public readonly string Source;
    public readonly object Value;
    public SourcedValue(string name, string source, object value)
    {
        Name = name;
        Source = source;
        Value = value;
    }

    public override string ToString()
    {
        return Name;
    }
}
