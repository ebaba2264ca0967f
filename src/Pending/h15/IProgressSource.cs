// Pending (H15): IProgressSource from the contract file ESPFetcher.2.cs (owner H3). A completion session that updates itself (SmartTextBox).
public interface IProgressSource : ICompletionProvider {
    event System.EventHandler<SelectionUpdatedEventArgs> Updated;
}
