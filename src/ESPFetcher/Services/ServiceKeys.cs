/// <summary>
/// Lists default service keys for service lookup.
/// </summary>
public static class DefaultKeys
{
    /// <summary>
    /// Key of the default path transformation service.
    /// </summary>
    public static string PathTransformerKey => _DefaultPathTransformer;
    /// <summary>
    /// Key of the default file system accessor service.
    /// </summary>
    public static string FSAccessorKey => _DefaultFSAccessor;
    /// <summary>
    /// Key of the default persistent directory manager service.
    /// </summary>
    public static string PersistentDirectoryManagerKey => _DefaultPersistentDirManager;
    /// <summary>
    /// Key of the default completion provider service.
    /// </summary>
    public static string CompletionProviderKey => _DefaultCompletionProvider;

    /// <summary>
    /// These strings are resource keys. A resource registered under the same key in element or
    /// application resources becomes the default service for FileSelector.
    /// </summary>
    static readonly string _DefaultFSAccessor = "com.dravidor.fsaccessor.default";
    static readonly string _DefaultPathTransformer = "com.dravidor.pathtransformer.default";
    static readonly string _DefaultPersistentDirManager = "com.dravidor.persistdirs.default";
    static readonly string _DefaultCompletionProvider = "com.dravidor.completionprovider.default";
}
