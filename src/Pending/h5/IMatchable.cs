// Pending (H5): IMatchable from the contract file Interop.cs (owner H3).
using System;
public interface IMatchable<T1>
{
    bool IsFavorite { get; set; }
    DateTime GetTimestamp();
    bool IsMatch(T1 item, DefaultKind kind);
}
