// Pending (H5): IScopeProvider from the contract file ESPFetcher.2.cs (owner H3).
using System;
public interface IScopeProvider : IActivatable2 {
    System.IDisposable BeginScope(System.Action action, bool immediate = false);
}
