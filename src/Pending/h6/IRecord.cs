// Pending copy (H6) of the declaration in VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs (contract file, H3).
public interface IRecord : ICommandHost, IScopeProvider, IActivatable2
{
    StagedTask Progress { get; }
}
