// Pending (H15): ILabelStore from the contract file ESPFetcher.2.cs (owner H3). The persistent directory manager.
public interface ILabelStore {
    string GetLabel(System.Windows.FrameworkElement element);
    void SetLabel(System.Windows.FrameworkElement element, string label);
}
