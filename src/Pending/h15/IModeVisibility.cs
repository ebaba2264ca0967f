// Pending (H15): IModeVisibility from the contract file ESPFetcher.2.cs (owner H3). ExpandableListEditor items.
public interface IModeVisibility : System.ComponentModel.INotifyPropertyChanged {
    System.Windows.Visibility NormalVisibility { get; }
    System.Windows.Visibility EditVisibility { get; }
}
