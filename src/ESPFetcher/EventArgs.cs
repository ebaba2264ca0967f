/*
 * Event payload carrying one value together with its integer index.
 */
using System;

public class IndexedValueEventArgs<T> : EventArgs
{
    public readonly T Value;
    public readonly int Index;

    public IndexedValueEventArgs(T v, int index)
    {
        this.Value = v;
        this.Index = index;
    }
}
