// Pending copy (H6) of the declaration in Core/Core/Shared/SharedInterfaces.cs (that file needs many GUI/core types that are still missing).
// In namespace PendingH6 (imported by PendingH6.cs): its declaring file sorts before src/Pending/ in the build, so a global copy would be reported as the duplicate.
namespace PendingH6
{
    public interface IValueStore
    {
        string GetValue(INamedItem item);
        void SetValue(INamedItem item, string value);
    }
}
