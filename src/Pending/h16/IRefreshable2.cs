// Pending (H16): copy of the declaration in src/Core/Core/Shared/SharedInterfaces.cs, still out of the build (it needs
// H1's ModalContentWindow); IDocumentList<T> (Core/Trees/TreeNodeContracts.cs) names it. Delete this file when that one is in.
public interface IRefreshable2<T>
{
    void Refresh();
}
