using System.Windows;
using Dravidor.GUI.WPF.SmartTextEditors;

/// <summary>
/// Puts the default services that the file and folder selectors and <see cref="SmartTextBox"/> look up by the
/// <see cref="DefaultKeys"/> into a resource dictionary (the program calls it on its application resources at start).
/// </summary>
public static class DefaultFileServices
{
    public static void Register(ResourceDictionary resources)
    {
        resources[DefaultKeys.FSAccessorKey] = DefaultFSAccessor.Default;
        resources[DefaultKeys.PersistentDirectoryManagerKey] = new LastDirectoryStore();
        resources[DefaultKeys.CompletionProviderKey] = new PathCompletionParser();
    }
}

/// <summary>
/// Remembers the last folder browsed by the file and folder selectors, to start the next browse dialog there.
/// </summary>
public class LastDirectoryStore : ILabelStore
{
    string _LastDirectory;

    public string GetLabel(FrameworkElement element) => _LastDirectory;

    public void SetLabel(FrameworkElement element, string label)
    {
        if (!string.IsNullOrEmpty(label))
            _LastDirectory = label;
    }
}
