namespace Dravidor.ObjectSystem
{
    /// <summary>
    /// A command target that brings commands of its own: its public methods marked [VisibleCommand] form the command set
    /// named by its [PropertyName] (besides the command-set interfaces it implements).
    /// </summary>
    public interface ISystematicCommandTargetWithNewCommands : ISystematicCommandTarget
    {
    }
}
