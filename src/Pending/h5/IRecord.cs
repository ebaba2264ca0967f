// Pending (H5): IRecord from the contract file Interop.cs (owner H3).
using System;
public interface IRecord : ICommandHost, IScopeProvider, IActivatable2
{
    StagedTask Progress { get; }
}
