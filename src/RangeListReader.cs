/*
 * Provides a compile unit's address ranges from two range-list encodings. RangeListReader decodes
 * fixed-size start/end pairs, where an all-ones start switches the base address and a zero pair
 * ends the list. DwarfV5RangeListReader decodes kind-tagged entries with ULEB128 operands, looking
 * up indexed addresses through an address table. AddressRange is the shared value type, and it
 * also reads and writes the fixed-size pairs. Both readers set the stream position to the
 * requested offset themselves before reading.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.ELFParser;
using System.Text;
using MeldeTia.Tools;

public class RangeListReader : IRangeProvider
{
    DecodingHelpers.DwarfStreamReader stream;
    public RangeListReader(DecodingHelpers.DwarfStreamReader stream)
    {
        this.stream = stream;
    }

    public IEnumerable<AddressRange> Query(DebugSymbolFile.CompileUnitInfo cu, long offset)
    {
        List<AddressRange> result = new List<AddressRange>();

        // cu.Language is used as the address size in bytes. A value above 4 selects 16-byte
        // entries of two 64-bit addresses; otherwise entries are 8 bytes of two 32-bit addresses.
        int entrySize = AddressRange.GetAddressSize(cu.Language > 4);
        byte[] buffer = new byte[entrySize];
        stream.Position = offset;

        ulong cuBaseAddress = cu.LowAddress;
        while (!stream.HasReached_EOF)
        {
            // A partial entry at the end of the stream throws rather than being ignored.
            if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
                throw new Exception("Failed to read ranges stream at offset " + stream.Position);

            var entry = new AddressRange(buffer, 0, entrySize);
            if (entry.IsBaseAddress)
                cuBaseAddress = entry.End;
            else if (entry.IsEndOfList)
                break;
            else
            {
                // Base 0x400000 with the entry 0x10..0x30 yields 0x400010..0x400030.
                entry.Start += cuBaseAddress;
                entry.End += cuBaseAddress;
                result.Add(entry);
            }
        }
        return result.ToArray();
    }
}
public class DwarfV5RangeListReader : IRangeProvider
{
    private DecodingHelpers.DwarfStreamReader reader;
    private IBitOperator addressTable;
    public DwarfV5RangeListReader(DecodingHelpers.DwarfStreamReader reader, IBitOperator addressTable)
    {
        this.reader = reader;
        this.addressTable = addressTable;
    }

    public IEnumerable<AddressRange> Query(DebugSymbolFile.CompileUnitInfo unit, long offset)
    {
        var ranges = new List<AddressRange>();
        reader.Position = offset;
        ulong baseAddress = unit.LowAddress;
        // Language again serves as the address size in bytes, for both inline and indexed
        // addresses.
        byte addressSize = unit.Language;

        while (!reader.HasReached_EOF)
        {
            var c = (RangeEntryKind)reader.ReadByte();
            ulong start, end;
            switch (c)
            {
                case RangeEntryKind.EndOfList:
                    return ranges;
                case RangeEntryKind.BaseAddressSelector:
                    // Kind 1 resolves a ULEB128 index, offset by the unit's AddrBase, through the
                    // address table. Kind 5 below instead reads the base address inline.
                    baseAddress = addressTable.ReadAddress(unit.AddrBase + reader.NextULEB128(), addressSize);
                    continue;
                case RangeEntryKind.StartxEndx:
                    start = addressTable.ReadAddress(unit.AddrBase + reader.NextULEB128(), addressSize);
                    end = addressTable.ReadAddress(unit.AddrBase + reader.NextULEB128(), addressSize);
                    break;
                case RangeEntryKind.StartxLength:
                    start = addressTable.ReadAddress(unit.AddrBase + reader.NextULEB128(), addressSize);
                    // Start 0x2000 with a length of 0x40 gives an end of 0x2040.
                    end = start + reader.NextULEB128();
                    break;
                case RangeEntryKind.OffsetPair:
                    start = baseAddress + reader.NextULEB128();
                    end = baseAddress + reader.NextULEB128();
                    break;
                case RangeEntryKind.BaseAddressx:
                    baseAddress = reader.ReadIntegralValue(addressSize);
                    continue;
                case RangeEntryKind.StartEnd:
                    start = reader.ReadIntegralValue(addressSize);
                    end = reader.ReadIntegralValue(addressSize);
                    break;
                case RangeEntryKind.StartLength:
                    start = reader.ReadIntegralValue(addressSize);
                    end = start + reader.NextULEB128();
                    break;
                default:
                    throw new Exception("Unsupported range list entry type: " + c);
            }
            ranges.Add(new AddressRange(start, end));
        }
        // Reaching the end of the stream without an end-of-list entry returns what was collected.
        return ranges;
    }

    private enum RangeEntryKind
    {
        EndOfList = 0,
        BaseAddressSelector = 1,
        StartxEndx = 2,
        StartxLength = 3,
        OffsetPair = 4,
        BaseAddressx = 5,
        StartEnd = 6,
        StartLength = 7,
    }
}

public struct AddressRange
{
    public ulong Start;
    public ulong End;

    public ulong Length => End - Start;

    /// <summary>
    /// entryPos is an entry index, not a byte offset: with entrySize 8 and entryPos 2, the pair is
    /// read from bytes 16 to 23.
    /// </summary>
    public AddressRange(byte[] data, int entryPos, int entrySize)
    {
        if (entrySize == 16)
        {
            Start = BitConverter.ToUInt64(data, entrySize * entryPos);
            End = BitConverter.ToUInt64(data, entrySize * entryPos + 8);
        }
        else
        {
            Start = BitConverter.ToUInt32(data, entrySize * entryPos);
            End = BitConverter.ToUInt32(data, entrySize * entryPos + 4);
            // Widening an all-ones 32-bit start to 64 bits lets IsBaseAddress recognise
            // base-address entries of both widths.
            if (Start == 0xFFFFFFFF)
                Start = 0xFFFFFFFFFFFFFFFF;
        }
    }

    public AddressRange(ulong start, ulong end)
    {
        Start = start;
        End = end;
    }

    public static int GetAddressSize(bool use64BitPointers)
    {
        // Returns the size of a whole start/end pair, which is twice the pointer width.
        return use64BitPointers ? 16 : 8;
    }

    public void Write(byte[] buffer, ref int startPos, bool use64BitPointers)
    {
        if (use64BitPointers)
        {
            BitConverter.GetBytes(Start).CopyTo(buffer, startPos);
            BitConverter.GetBytes(End).CopyTo(buffer, startPos + 8);
            startPos += 16;
            return;
        }
        // In 32-bit form, the casts drop the high halves of Start and End.
        BitConverter.GetBytes((uint)Start).CopyTo(buffer, startPos);
        BitConverter.GetBytes((uint)End).CopyTo(buffer, startPos + 4);
        startPos += 8;
    }

    public bool IsBaseAddress => (Start == 0xffffffffffffffff);

    public bool IsEndOfList => (Start == 0) && (End == 0);

    public override string ToString()
    {
        if (IsBaseAddress)
            return string.Format("Base = {0:x8}", Start);
        if (IsEndOfList)
            return "(end of list)";
        return string.Format("{0:x8} .. {1:x8}", Start, End);
    }

    /// <summary>
    /// Both bounds are zero, so Empty also reports IsEndOfList.
    /// </summary>
    public static readonly AddressRange Empty = new AddressRange() { Start = 0, End = 0 };
}
