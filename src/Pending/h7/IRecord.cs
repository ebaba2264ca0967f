// Pending (H7): minimal copy of the contract-file type (Interop.cs; there also ICommandHost); the lead merges it.
public interface IRecord : IScopeProvider, IActivatable2
{
    StagedTask Progress { get; }
}
