// Pending (H5): ICommandHost from the contract file ESPFetcher.2.cs (owner H3).
using System;
public interface ICommandHost : IScopeProvider, IActivatable2 {
    DispatchContext Commands { get; }
    void Execute(StatusReport report);
}
