// Pending (H11): copy of H1's declaration in src/Dravidor.GUI/Portable/Core/HostContracts.cs (waiting for AppHost),
// which ESPFetcher/src/Helpers.cs (IQuickActionHost) names. Delete when HostContracts.cs is in the build.
//The quick actions of an editor attachment: a source of menu items (ContextMenuBuilder.BuildMenu)
public interface EditorBase : IItemsSource2, IDocumentContext
{
}
