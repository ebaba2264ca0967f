// Pending (H9): the pending types whose first-commit declarations (out of the build) would clash with a global copy
// (partial or generic classes) stand in namespace PendingH9, imported here; the lead merges them into the owners' versions.
global using PendingH9;

namespace PendingH9
{
}
