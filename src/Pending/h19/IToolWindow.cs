// Pending (H19): IToolWindow from the contract file ESPFetcher.2.cs (owner H3/H16). Delete once it is in the build.
public interface IToolWindow : DocumentHost, System.IDisposable {
    string Name { get; }
    object Icon { get; }
    object Control { get; }
    event System.EventHandler TitleChanged;
    event System.EventHandler RequestActivation;
    event System.EventHandler RequestClose;
    void OnFocusStateChanged(PriorityLevel state);
}
