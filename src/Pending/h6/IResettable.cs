// Pending copy (H6) of the declaration in ESPFetcher.2.cs (contract file, H3); minimal: the base IResetTarget (H3) left out.
// In namespace PendingH6 (imported by PendingH6.cs): its declaring file sorts before src/Pending/ in the build, so a global copy would be reported as the duplicate.
namespace PendingH6
{
    public interface IResettable : INamedItem {
        void Reset();
    }
}
