public interface INamedNode
{
    string Name { get; }
}
