// Pending copy (H6) of the declaration in ESPFetcher.2.cs (contract file, H3).
// In namespace PendingH6 (imported by PendingH6.cs): its declaring file sorts before src/Pending/ in the build, so a global copy would be reported as the duplicate.
namespace PendingH6
{
    public enum ConnectionState : int {
        Disconnected = 0,
        Connected = 1,
        GoPrevWord = 0,
        GoNextWord = 1,
    }
}
