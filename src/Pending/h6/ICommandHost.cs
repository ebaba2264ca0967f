// Pending copy (H6) of the declaration in ESPFetcher.2.cs (contract file, H3).
// In namespace PendingH6 (imported by PendingH6.cs): its declaring file sorts before src/Pending/ in the build, so a global copy would be reported as the duplicate.
namespace PendingH6
{
    public interface ICommandHost : IScopeProvider, IActivatable2 {
        DispatchContext Commands { get; }
        void Execute(StatusReport report);
    }
}
