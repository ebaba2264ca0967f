public interface INamedNode : IExpandable
{
    string Name { get; }
    bool HasChildren { get; }
}
