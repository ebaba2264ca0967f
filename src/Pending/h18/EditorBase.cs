// Pending (src/Dravidor.GUI/Portable/Core/HostContracts.cs waits for AppHost, see the "Waiting (H1)" group): the
// smallest copy of the quick-action source ArrowButtonControl opens. Delete this file when HostContracts.cs builds.
public interface EditorBase : IItemsSource2
{
}
