/// <summary>
/// Pairs an owner of type SortOrder2 with a label and a description.
/// </summary>
public struct ItemReference
{
    public SortOrder2 Owner;
    public string Label;
    public string Description;
}
