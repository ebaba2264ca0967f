// Pending copy (H6) of the declaration in Interop.cs (contract file, H3); minimal: the base IResolverBase (H3) left out.
public interface IResolver2 : INamedItem
{
    INamedItem Resolve(string name);
}
