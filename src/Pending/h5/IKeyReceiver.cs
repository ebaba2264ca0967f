// Pending (H5): IKeyReceiver from the contract file Interop.cs (owner H3).
using System;
public interface IKeyReceiver : IActivatable2
{
    void Dispatch();
}
