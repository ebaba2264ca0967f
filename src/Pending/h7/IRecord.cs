// Pending (H7): minimal copy of the contract-file type (Interop.cs); the lead merges it.
public interface IRecord : ICommandHost, IScopeProvider, IActivatable2
{
    StagedTask Progress { get; }
}
