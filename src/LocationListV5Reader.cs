/*
 * Reads DWARF version 5 location lists. The constructor walks the table headers at the start of
 * the stream, recording each table's extent and address size, and takes the default address size
 * from the first one. Run decodes the kind-tagged entries at a given offset until an end-of-list
 * marker. It tracks a running base address and resolves indexed addresses through addressTable.
 * Every address is read or resolved with the address size of the table at index 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.ELFParser;

public class LocationListV5Reader : ITokenRunner
{
    DecodingHelpers.DwarfStreamReader stream;
    int defaultAddressLength = 0;
    private ListEntryHeader[] tables;
    private IBitOperator addressTable;
    internal LocationListV5Reader(DecodingHelpers.DwarfStreamReader stream, int defaultAddressSize, bool readAllTables, IBitOperator addressTable)
    {
        this.stream = stream;
        this.defaultAddressLength = defaultAddressSize;
        this.addressTable = addressTable;
        var records = new List<ListEntryHeader>();
        while (!stream.HasReached_EOF)
        {
            long start = stream.Position;
            // A 32-bit length of 0xffffffff means a 64-bit length follows. The stored Length adds
            // the size of the length field itself (4 or 12 bytes), so a 32-bit length of 0x20
            // gives a Length of 0x24 and End points at the next header.
            ulong length = stream.ReadUInt32();
            bool dwarf64 = false;
            if (length == 0xffffffff)
            {
                dwarf64 = true;
                length = stream.ReadUInt64();
            }
            var table = new ListEntryHeader()
            {
                Start = start,
                IsDwarf64 = dwarf64,
                Version = stream.ReadUInt16(),
                AddressSize = (byte)stream.ReadByte(),
                SegmentSelectorSize = (byte)stream.ReadByte(),
                Length = (long)length + (dwarf64 ? 12 : 4)
            };
            // Jumping to End skips whatever follows the fixed header fields in the table.
            stream.Position = table.End;
            if (records.Count == 0)
                defaultAddressLength = table.AddressSize;
            records.Add(table);

            // Without readAllTables, only the first header is read, which is the only one Run
            // consults.
            if (!readAllTables)
                break;
        }
        tables = records.ToArray();
    }

    ulong ResolveAddressIndex(int index, ulong value)
    {
        return addressTable.ReadAddress(value, tables[index].AddressSize);
    }

    public LocationListEntry[] Run(long offset, ulong baseAddress, bool readProgram)
    {
        // This index stays 0, so all entries are decoded with the first table's address size.
        int currentTableIndex = 0;

        var result = new List<LocationListEntry>();
        this.stream.Position = offset;
        while (!stream.HasReached_EOF)
        {
            LocationEntryKind kind = (LocationEntryKind)stream.ReadByte();
            ulong start, end;
            switch (kind)
            {
                case LocationEntryKind.EndOfList://DW_LLE_end_of_list
                    return result.ToArray();
                case LocationEntryKind.BaseAddressx://DW_LLE_base_addressx
                    // Base-address kinds update the running base and produce no entry, hence
                    // continue rather than break.
                    baseAddress = ResolveAddressIndex(currentTableIndex, stream.NextULEB128());
                    continue;
                case LocationEntryKind.StartxEndx://DW_LLE_startx_endx
                    start = ResolveAddressIndex(currentTableIndex, stream.NextULEB128());
                    end = ResolveAddressIndex(currentTableIndex, stream.NextULEB128());
                    break;
                case LocationEntryKind.OffsetPair://DW_LLE_offset_pair
                    // Offset pairs are relative to the running base, which starts as the caller's
                    // baseAddress: base 0x1000 with operands 0x10 and 0x20 gives [0x1010, 0x1020).
                    start = baseAddress + stream.NextULEB128();
                    end = baseAddress + stream.NextULEB128();
                    break;
                case LocationEntryKind.BaseAddressMax://DW_LLE_default_location
                    // Setting both bounds to all-ones makes LocationListEntry.IsBaseAddress true,
                    // which is how VariableLocator recognises the default location.
                    start = UInt64.MaxValue;
                    end = UInt64.MaxValue;
                    break;
                case LocationEntryKind.BaseAddress://DW_LLE_base_address
                    baseAddress = stream.ReadIntegralValue(tables[currentTableIndex].AddressSize);
                    continue;
                case LocationEntryKind.StartEnd://DW_LLE_start_end
                    start = stream.ReadIntegralValue(tables[currentTableIndex].AddressSize);
                    end = stream.ReadIntegralValue(tables[currentTableIndex].AddressSize);
                    break;
                case LocationEntryKind.StartLength://DW_LLE_start_length
                    start = stream.ReadIntegralValue(tables[currentTableIndex].AddressSize);
                    end = start + stream.NextULEB128();
                    break;
                default:
                    // Kind 3 (Unused) and any value above 8 end up here.
                    throw new Exception("Unsupported location list entry type: " + kind);
            }

            // Unlike the version 4 format, the expression length is a ULEB128 rather than a fixed
            // two bytes.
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
            result.Add(new LocationListEntry(start, end, programOffset, length, program));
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
