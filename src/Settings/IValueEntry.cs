/// <summary>
/// A settings node that holds a single value (as opposed to a node with children).
/// </summary>
public interface IValueEntry : INamedItem
{
}
