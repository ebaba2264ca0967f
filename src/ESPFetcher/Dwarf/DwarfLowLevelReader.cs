using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Reads the call frame information of .debug_frame: CIE and FDE records, and the CFA rule at an address</summary>
public class DwarfLowLevelReader
{
    readonly DwarfExpressionFactory factory;
    readonly DecodingHelpers.DwarfStreamReader reader;
    readonly byte addressSize;

    public DwarfLowLevelReader(DwarfExpressionFactory factory, DecodingHelpers.Section debugFrame, byte addressSize, DecodingHelpers.ElfReaderOptions options)
    {
        this.factory = factory;
        this.addressSize = addressSize;
        // The whole section is loaded once, so reader positions are offsets within .debug_frame.
        reader = new DecodingHelpers.DwarfStreamReader(factory.Context.ResolveData(debugFrame, false), factory.Context.NeedSwap, debugFrame.Name);
    }

    /// <summary>Reads the CIE or FDE at the given offset of .debug_frame (an FDE also reads its CIE); null at the end of the section</summary>
    public DwarfRecord ReadEntryAtOffsetUnsafe(long offset)
    {
        reader.Position = offset;
        if (reader.IsEof)
            return null;
        bool is64Bit = false;
        // An initial length of 0xffffffff marks the 64-bit DWARF format, and the real length
        // follows as 8 bytes.
        ulong length = reader.ReadUInt32();
        if (length == 0xffffffff)
        {
            is64Bit = true;
            length = reader.ReadUInt64();
        }
        // The length counts from the end of the length field, so End is the offset of the next
        // record.
        long end = reader.Position + (long)length;
        ulong id = is64Bit ? reader.ReadUInt64() : reader.ReadUInt32();
        // In .debug_frame a CIE has an all-ones id. Any other id is the .debug_frame offset of the
        // FDE's CIE.
        bool isCie = is64Bit ? id == ulong.MaxValue : id == 0xffffffff;
        if (isCie)
        {
            // Object initializers run in textual order, so Version is read before Augmentation, as
            // in the record.
            var cie = new DwarfCieRecord { Offset = offset, End = end, Version = (byte)reader.ReadByte(), Augmentation = reader.ReadString() };
            cie.AddressSize = addressSize;
            // From version 4 a CIE holds its own address size followed by a segment selector size,
            // which is skipped.
            if (cie.Version >= 4)
            {
                cie.AddressSize = (byte)reader.ReadByte();
                reader.ReadByte();
            }
            cie.CodeAlignment = reader.NextULEB128();
            cie.DataAlignment = reader.NextSLEB128();
            // Version 1 stores the return address register as a single byte; later versions use
            // ULEB128.
            cie.ReturnAddressRegister = cie.Version == 1 ? reader.ReadByte() : (int)reader.NextULEB128();
            cie.Instructions = ReadTo(end);
            return cie;
        }

        var fde = new DwarfFdeRecord { Offset = offset, End = end, CieOffset = (long)id };
        // FDE addresses use the address size given to the constructor, not the CIE's.
        fde.InitialLocation = reader.ReadIntegralValue(addressSize);
        // The second value is a length, so FinalPC is exclusive. Example: start 0x400D0000, range
        // 0x40 gives 0x400D0040.
        fde.FinalPC = fde.InitialLocation + reader.ReadIntegralValue(addressSize);
        fde.Instructions = ReadTo(end);
        // A record that names its own offset is not re-read. If the offset holds an FDE instead,
        // the cast leaves DeclaringCie null.
        if (fde.CieOffset != offset)
            fde.DeclaringCie = ReadEntryAtOffsetUnsafe(fde.CieOffset) as DwarfCieRecord;
        return fde;
    }

    byte[] ReadTo(long end)
    {
        // If the fields already ran past End, the instruction array is empty instead of negative
        // in size.
        var result = new byte[Math.Max(0, end - reader.Position)];
        reader.Read(result, 0, result.Length);
        // Whatever was read, the position lands on End, so padding is skipped and the next record
        // starts there.
        reader.Position = end;
        return result;
    }

    /// <summary>The FDEs of the section by start address (for DwarfIndexCache.auxTables): Offset = first address, Increment = FDE offset</summary>
    public AddressDelta[] BuildFdeIndex()
    {
        // Walks the records back to back from offset 0 until ReadEntryAtOffsetUnsafe returns null
        // at the end of the section; CIEs are skipped.
        var result = new List<AddressDelta>();
        long offset = 0;
        DwarfRecord record;
        while ((record = ReadEntryAtOffsetUnsafe(offset)) != null)
        {
            if (record is DwarfFdeRecord fde)
                result.Add(new AddressDelta(fde.InitialLocation, fde.Offset));
            offset = record.End;
        }
        // The result is sorted by address for lookup. OrderBy is stable, so FDEs with equal start
        // addresses keep section order.
        return result.OrderBy(d => d.Address).ToArray();
    }

    /// <summary>Runs the CIE's and the FDE's instructions up to the given address and returns the CFA rule there (Row is null if the rule is not register+offset)</summary>
    public static UnwindRow GenerateRow(DwarfExpressionFactory factory, DwarfCieRecord cie, DwarfFdeRecord fde, DecodingHelpers.ElfReaderOptions options, ulong address)
    {
        // Rows start at the FDE's first address. Without a context the data is read little-endian.
        var state = new UnwindState { Cie = cie, Location = fde.InitialLocation, Target = address, Swap = factory.Context?.NeedSwap ?? false };
        // The CIE's initial instructions run first and the FDE's build on them. If the CIE already
        // stopped (an expression rule), the FDE is not run.
        state.Run(cie.Instructions);
        if (!state.Stopped)
            state.Run(fde.Instructions);
        // Row is null if no CFA instruction was seen before the target or the rule is an
        // expression.
        return new UnwindRow { Address = address, Row = state.Rule };
    }

    class UnwindState
    {
        public DwarfCieRecord Cie;
        public ulong Location, Target;
        public bool Swap, Stopped;
        public CfaRule Rule;
        readonly Stack<CfaRule> remembered = new Stack<CfaRule>();

        /// <summary>
        /// Created on first use, so a def_cfa_register or def_cfa_offset before any def_cfa starts
        /// from register 0, offset 0.
        /// </summary>
        CfaRule Current => Rule ?? (Rule = new CfaRule());

        void Advance(ulong delta)
        {
            // Deltas count code alignment units. Example: alignment 2, delta 3 moves Location by
            // 6.
            Location += delta * Cie.CodeAlignment;
            // A row holds until the next advance, so running stops only once Location passes
            // Target. A row starting exactly at Target still applies.
            if (Location > Target)
                Stopped = true;
        }

        public void Run(byte[] instructions)
        {
            var r = new DecodingHelpers.DwarfStreamReader(instructions, Swap);
            while (!r.IsEof && !Stopped)
            {
                int op = r.ReadByte();
                // The top two bits select the primary opcodes: 1 is advance_loc with the delta in
                // the low 6 bits, 2 is offset with one ULEB operand, 3 is restore. The last two
                // only change register rules, not the CFA.
                switch (op >> 6)
                {
                    case 1: Advance((ulong)(op & 0x3f)); continue;
                    case 2: r.NextULEB128(); continue;
                    case 3: continue;
                }
                // With the top bits zero, the whole byte is the opcode.
                switch (op)
                {
                    case 0x00: break;
                    case 0x01:
                        // set_loc gives an absolute address rather than a delta.
                        Location = r.ReadIntegralValue(Cie.AddressSize);
                        Stopped = Location > Target;
                        break;
                    case 0x02: Advance(r.ReadIntegralValue(1)); break;
                    case 0x03: Advance(r.ReadIntegralValue(2)); break;
                    case 0x04: Advance(r.ReadIntegralValue(4)); break;
                    // offset_extended, register and GNU_negative_offset_extended take two ULEB
                    // operands and only affect register rules.
                    case 0x05: case 0x09: case 0x2f: r.NextULEB128(); r.NextULEB128(); break;
                    // restore_extended, undefined, same_value and GNU_args_size take one ULEB
                    // operand and do not touch the CFA.
                    case 0x06: case 0x07: case 0x08: case 0x2e: r.NextULEB128(); break;
                    // remember_state pushes a copy, so later changes to the current rule do not
                    // alter the saved one.
                    case 0x0a: remembered.Push(Current.Clone()); break;
                    // restore_state with nothing remembered keeps the current rule.
                    case 0x0b: Rule = remembered.Count > 0 ? remembered.Pop() : Rule; break;
                    case 0x0c:
                        // def_cfa takes an unfactored offset; values beyond int range are
                        // truncated by the cast.
                        Current.CanonicalFrameAddressRegister = (int)r.NextULEB128();
                        Current.AdditionalConstantOffset = (int)r.NextULEB128();
                        break;
                    case 0x0d: Current.CanonicalFrameAddressRegister = (int)r.NextULEB128(); break;
                    case 0x0e: Current.AdditionalConstantOffset = (int)r.NextULEB128(); break;
                    case 0x0f:
                        // DW_CFA_def_cfa_expression: not a register+offset rule
                        r.Seek((long)r.NextULEB128(), SeekOrigin.Current);
                        Rule = null;
                        Stopped = true;
                        break;
                    // expression and val_expression take a register, then a block that is skipped
                    // by its length.
                    case 0x10: case 0x16: r.NextULEB128(); r.Seek((long)r.NextULEB128(), SeekOrigin.Current); break;
                    // offset_extended_sf and val_offset_sf take a register and an SLEB operand.
                    case 0x11: case 0x15: r.NextULEB128(); r.NextSLEB128(); break;
                    case 0x12:
                        // The _sf forms use a factored offset. Example: data alignment -4 with
                        // operand 2 gives -8.
                        Current.CanonicalFrameAddressRegister = (int)r.NextULEB128();
                        Current.AdditionalConstantOffset = (int)(r.NextSLEB128() * Cie.DataAlignment);
                        break;
                    case 0x13: Current.AdditionalConstantOffset = (int)(r.NextSLEB128() * Cie.DataAlignment); break;
                    case 0x14: r.NextULEB128(); r.NextULEB128(); break;
                    // The length of an unknown instruction is not known, so the rest of the
                    // program cannot be parsed and reading stops with an exception.
                    default: throw new InvalidDataException(string.Format("Unsupported DWARF call frame instruction 0x{0:x2}", op));
                }
            }
        }
    }

    public abstract class DwarfRecord
    {
        /// <summary>The offset of the record in .debug_frame, and of the record after it</summary>
        public long Offset, End;
        public byte[] Instructions;

        public abstract void DebugDump(StreamWriter writer, string indent);
    }

    public class DwarfCieRecord : DwarfRecord
    {
        public byte Version;
        public string Augmentation;
        public byte AddressSize;
        public ulong CodeAlignment;
        public long DataAlignment;
        public int ReturnAddressRegister;

        public override void DebugDump(StreamWriter writer, string indent)
        {
            writer.WriteLine($"{indent}CIE @0x{Offset:x}: version {Version}, augmentation \"{Augmentation}\", code alignment {CodeAlignment}, data alignment {DataAlignment}, return address r{ReturnAddressRegister}");
            writer.WriteLine($"{indent}Instructions: {BitConverter.ToString(Instructions)}");
        }
    }

    public class DwarfFdeRecord : DwarfRecord
    {
        public long CieOffset;
        public DwarfCieRecord DeclaringCie;
        public ulong InitialLocation;
        /// <summary>The end of the code the FDE describes (exclusive)</summary>
        public ulong FinalPC;

        public override void DebugDump(StreamWriter writer, string indent)
        {
            writer.WriteLine($"{indent}FDE @0x{Offset:x}: 0x{InitialLocation:x8}..0x{FinalPC:x8}, CIE @0x{CieOffset:x}");
            writer.WriteLine($"{indent}Instructions: {BitConverter.ToString(Instructions)}");
        }
    }

    /// <summary>The CFA is the value of a register plus an offset</summary>
    public class CfaRule
    {
        public int CanonicalFrameAddressRegister;
        public int AdditionalConstantOffset;

        public CfaRule Clone() => (CfaRule)MemberwiseClone();

        public override string ToString() => $"CFA = r{CanonicalFrameAddressRegister}{AdditionalConstantOffset:+0;-0}";
    }

    public struct UnwindRow
    {
        public ulong Address;
        public CfaRule Row;

        public override string ToString() => $"0x{Address:x8}: {Row?.ToString() ?? "(no CFA rule)"}";
    }
}
