// Pending (DWARF debug information, src/ESPFetcher/3rd-party/ELFSharp-master/src/ELFReader/DWARFParser.cs): the one nested type
// src/ESPFetcher/sublist21.cs (which holds ScopeFlags, used by the ELF reader) names. Drop this file when DWARFParser.cs builds.
public partial class UnitHeader
{
    public partial class RawEntry
    {
        public abstract partial class Attribute2
        {
            public abstract class NumericAttributeBase : Attribute2
            {
                public abstract ulong GetNumericValue();
            }
        }
    }
}
