using System;

public partial class UnitHeader
{
    /// <summary>A node the DWARF entry visitors build for an entry with children; handed back to them as the parent of its children</summary>
    public interface IDebugNode
    {
    }

    public partial class RawEntry
    {
        public abstract partial class Attribute2
        {
            public partial class ValueAttribute<T1>
            {
                /// <summary>Converts an attribute value of any integral type to ulong (signed values are sign-extended)</summary>
                public static ulong ToUInt64(T1 value)
                {
                    switch (value)
                    {
                        case byte b: return b;
                        case sbyte sb: return (ulong)(long)sb;
                        case ushort us: return us;
                        case short s: return (ulong)(long)s;
                        case uint ui: return ui;
                        case int i: return (ulong)(long)i;
                        case ulong ul: return ul;
                        case long l: return (ulong)l;
                        case bool flag: return flag ? 1ul : 0ul;
                        default: return Convert.ToUInt64(value);
                    }
                }
            }
        }
    }
}
