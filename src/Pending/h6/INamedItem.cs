// Pending (H6): minimal version of the H2 type, with the members the settings files use.
public interface INamedItem
{
    string Name { get; }
}
