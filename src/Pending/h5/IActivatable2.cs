// Pending (H5): IActivatable2 from the contract file ESPFetcher.2.cs (owner H3).
using System;
public interface IActivatable2 {
    bool IsActive { get; }
}
