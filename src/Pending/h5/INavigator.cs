// Pending (H5): INavigator from the contract file ESPFetcher.2.cs (owner H3).
using System;
public interface INavigator {
    bool CanGoBack { get; }
    bool CanGoForward { get; }
    void GoHome();
}
