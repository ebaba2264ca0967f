/*
 * Event data carrying a key and a value of the same type, plus a tag of a separate type.
 */
using System;

public class KeyedEventArgs<T1, T2> : EventArgs
{
    public readonly T1 Value;
    public readonly T1 Key;
    public readonly T2 Tag;

    public KeyedEventArgs(T1 key, T2 tag, T1 value)
    {
        Key = key;
        Value = value;
        Tag = tag;
    }
}
