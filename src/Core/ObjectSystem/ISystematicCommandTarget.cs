namespace Dravidor.ObjectSystem
{
    /// <summary>
    /// Marks an object whose commands are dispatched systematically: the command sets are the interfaces
    /// derived from this one (e.g. TextDocumentCommands.IEditingCommands), implemented by the target.
    /// </summary>
    public interface ISystematicCommandTarget
    {
    }
}
