// Pending copy (H6) of the declaration in Interop.cs (contract file, H3); minimal: the base IScriptItem (H3) left out.
public interface IScriptContext : INamedItem
{
    System.Type Type { get; }
    object Value { get; set; }
}
