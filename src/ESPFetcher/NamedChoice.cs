/// <summary>
/// A key and display text with a selection flag that starts false; ToString shows only the text.
/// </summary>
public struct NamedChoice
{
    public readonly string Key;
    public readonly string Text;
    public bool IsSelected;
    public NamedChoice(string key, string text)
    {
        IsSelected = false;
        Key = key;
        Text = text;
    }

    public override string ToString()
    {
        return Text;
    }
}
