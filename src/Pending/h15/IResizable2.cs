// Pending (H15): IResizable2 from the contract file ESPFetcher.2.cs (owner H3). AdvancedFilterTextBox.
public interface IResizable2 {
    double MinWidth { get; }
    double Width { get; set; }
}
