using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.ELFParser;

public class LocationListV5Reader : ITokenRunner
{
    DecodingHelpers.DwarfStreamReader stream;
    int defaultAddressLength = 0;
    private ListEntryHeader[] tables;
    private IBitOperator bitOperator;
    internal LocationListV5Reader(DecodingHelpers.DwarfStreamReader stream, int defaultAddressSize, bool readAllTables, IBitOperator bitOperator)
    {
        this.stream = stream;
        this.defaultAddressLength = defaultAddressSize;
        this.bitOperator = bitOperator;
        var records = new List<ListEntryHeader>();
        while (!stream.HasReached_EOF)
        {
            long r = stream.Position;
            ulong f = stream.ReadUInt32();
            bool dwarf64 = false;
            if (f == 0xffffffff)
            {
                dwarf64 = true;
                f = stream.ReadUInt64();
            }
            var table = new ListEntryHeader()
            {
                Start = r,
                IsDwarf64 = dwarf64,
                Version = stream.ReadUInt16(),
                AddressSize = (byte)stream.ReadByte(),
                SegmentSelectorSize = (byte)stream.ReadByte(),
                Length = (long)f + (dwarf64 ? 12 : 4)
            };
            stream.Position = table.End;
            if (records.Count == 0)
                defaultAddressLength = table.AddressSize;
            records.Add(table);

            if (!readAllTables)
                break;
        }
        tables = records.ToArray();
    }

    ulong ResolveAddressIndex(int index, ulong value)
    {
        return bitOperator.Rotate(value, tables[index].AddressSize);
    }

    public LocationListEntry[] Run(long offset, ulong baseAddress, bool readProgram)
    {
        int currentTableIndex = 0;

        var result = new List<LocationListEntry>();
        this.stream.Position = offset;
        while (!stream.HasReached_EOF)
        {
            LocationEntryKind c = (LocationEntryKind)stream.ReadByte();
            ulong r0, r1;
            switch (c)
            {
                case LocationEntryKind.EndOfList://DW_LLE_end_of_list
                    return result.ToArray();
                case LocationEntryKind.BaseAddressx://DW_LLE_base_addressx
                    baseAddress = ResolveAddressIndex(currentTableIndex, stream.NextULEB128());
                    continue;
                case LocationEntryKind.StartxEndx://DW_LLE_startx_endx
                    r0 = ResolveAddressIndex(currentTableIndex, stream.NextULEB128());
                    r1 = ResolveAddressIndex(currentTableIndex, stream.NextULEB128());
                    break;
                case LocationEntryKind.OffsetPair://DW_LLE_offset_pair
                    r0 = baseAddress + stream.NextULEB128();
                    r1 = baseAddress + stream.NextULEB128();
                    break;
                case LocationEntryKind.BaseAddressMax://DW_LLE_default_location
                    r0 = UInt64.MaxValue;
                    r1 = UInt64.MaxValue;
                    break;
                case LocationEntryKind.BaseAddress://DW_LLE_base_address
                    baseAddress = stream.ReadIntegralValue(tables[currentTableIndex].AddressSize);
                    continue;
                case LocationEntryKind.StartEnd://DW_LLE_start_end
                    r0 = stream.ReadIntegralValue(tables[currentTableIndex].AddressSize);
                    r1 = stream.ReadIntegralValue(tables[currentTableIndex].AddressSize);
                    break;
                case LocationEntryKind.StartLength://DW_LLE_start_length
                    r0 = stream.ReadIntegralValue(tables[currentTableIndex].AddressSize);
                    r1 = r0 + stream.NextULEB128();
                    break;
                default:
                    throw new Exception("Unsupported location list entry type: " + c);
            }

            int length = (int)stream.NextULEB128();
            long programOffset = stream.Position;
            byte[] program = null;
            if (readProgram)
            {
                program = new byte[length];
                if (stream.Read(program, 0, program.Length) != program.Length)
                    break;
            }
            else
            {
                stream.Position = programOffset + length;
            }
            result.Add(new LocationListEntry(r0, r1, programOffset, length, program));
        }
        return result.ToArray();
    }

    private struct ListEntryHeader
    {
        public UInt16 Version;
        public bool IsDwarf64;
        public byte AddressSize;
        public byte SegmentSelectorSize;
        public long Start;
        public long Length;
        public long End => Start + Length;

        public override string ToString()
        {
            return string.Format("0x{0:x8}..0x{1:x8} (v{2})", Start, Start + Length, Version);
        }
    }

    private enum LocationEntryKind
    {
        EndOfList,
        BaseAddressx,
        StartxEndx,
        Unused,
        OffsetPair,
        BaseAddressMax,
        BaseAddress,
        StartEnd,
        StartLength,
    }
}
