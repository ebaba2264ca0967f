using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Creates the DWARF readers that work on one ELF file's debug sections: location list readers and DWARF expressions
/// (DW_AT_location, DW_AT_frame_base, location list entries, CFA rules).
/// </summary>
public class DwarfExpressionFactory
{
    public readonly ElfContext Context;

    public DwarfExpressionFactory(ElfContext context)
    {
        Context = context;
    }

    /// <summary>The reader of .debug_loclists (DWARF 5) or .debug_loc (older); null if the file has no such section</summary>
    public ITokenRunner ResolveLocationLists(ElfContext context, byte addressSize, bool isV5)
    {
        // DWARF 5 keeps location lists in .debug_loclists, older versions in .debug_loc.
        var section = context.GetDwarfSection(isV5 ? ".debug_loclists" : ".debug_loc");
        if (!section.Exists)
            return null;
        if (isV5)
            return new LocationListV5Reader(section.SubReader(true), addressSize, true, new AddressTable(context.GetDwarfSection(".debug_addr")));
        return new LocationListV4Reader(section.SubReader(true), addressSize);
    }

    public Expression CreateExpression(byte[] program, DebugSymbolFile.CompileUnitInfo unit, DecodingHelpers.ElfReaderOptions options)
    {
        return new Expression(program, unit.Language, Context?.NeedSwap ?? false);
    }

    /// <summary>Resolves the address indices of DW_FORM_addrx and the *x list entries: entries of the (first) address table of .debug_addr</summary>
    class AddressTable : IBitOperator
    {
        /// <summary>
        /// Indices count from just past an 8-byte header at the start of the section; e.g. index 3
        /// with 8-byte addresses is read at 8 + 24 = 32.
        /// </summary>
        const int HeaderSize = 8;
        readonly ElfContext.DwarfSection section;

        public AddressTable(ElfContext.DwarfSection section)
        {
            this.section = section;
        }

        public ulong ReadAddress(ulong index, byte addressSize)
        {
            // A new sub-reader per call, so lookups share no position.
            var reader = section.SubReader(true);
            reader.Position = HeaderSize + (long)index * addressSize;
            return reader.ReadIntegralValue(addressSize);
        }
    }

    /// <summary>A DWARF expression (a location description program)</summary>
    public class Expression
    {
        readonly byte[] program;
        readonly int addressSize;
        readonly bool swap;

        public Expression(byte[] program, int addressSize, bool swap)
        {
            // A null program is treated as empty: RunProgram gives null for it and
            // SerializeToTextFile writes nothing.
            this.program = program ?? new byte[0];
            this.addressSize = addressSize;
            this.swap = swap;
        }

        /// <summary>
        /// Evaluates the program as a location: a register (DW_OP_reg*), memory at a register plus an offset (DW_OP_breg*),
        /// at the frame base plus an offset (DW_OP_fbreg) or the call frame address (DW_OP_call_frame_cfa), each optionally
        /// followed by DW_OP_plus_uconst. Other programs (values, pieces, absolute addresses...) give null.
        /// </summary>
        public DwarfProgramBasedLocation RunProgram()
        {
            var reader = new DecodingHelpers.DwarfStreamReader(program, swap);
            // An empty program describes no location.
            if (reader.IsEof)
                return null;
            DwarfProgramBasedLocation.XdiaLocationCaptureObject result;
            int op = reader.ReadByte();
            // reg0 to reg31 carry the register in the opcode; regx carries it as a ULEB128
            // operand.
            if (op >= DW_OP_reg0 && op <= DW_OP_reg0 + 31)
                result = new DwarfProgramBasedLocation.XdiaLocationCaptureObject(DwarfProgramBasedLocation.LocationKind.Register, op - DW_OP_reg0, 0);
            else if (op == DW_OP_regx)
                result = new DwarfProgramBasedLocation.XdiaLocationCaptureObject(DwarfProgramBasedLocation.LocationKind.Register, (int)reader.NextULEB128(), 0);
            else if (op >= DW_OP_breg0 && op <= DW_OP_breg0 + 31)
                result = new DwarfProgramBasedLocation.XdiaLocationCaptureObject(DwarfProgramBasedLocation.LocationKind.RegisterRelative, op - DW_OP_breg0, (int)reader.NextSLEB128());
            else if (op == DW_OP_bregx)
            {
                // The register operand comes before the offset in the program, so it is read
                // first.
                int register = (int)reader.NextULEB128();
                result = new DwarfProgramBasedLocation.XdiaLocationCaptureObject(DwarfProgramBasedLocation.LocationKind.RegisterRelative, register, (int)reader.NextSLEB128());
            }
            else if (op == DW_OP_fbreg)
                result = new DwarfProgramBasedLocation.XdiaLocationCaptureObject(DwarfProgramBasedLocation.LocationKind.FrameBaseRelative, -1, (int)reader.NextSLEB128());
            else if (op == DW_OP_call_frame_cfa)
                result = new DwarfProgramBasedLocation.XdiaLocationCaptureObject(DwarfProgramBasedLocation.LocationKind.CallFrameRelative, -1, 0);
            else
                return null;

            // Only DW_OP_plus_uconst may follow, adding to the offset; any other operation, or an
            // offset on a plain register, makes the program unsupported. E.g. breg6 -16 then
            // plus_uconst 8 gives *(r6-8).
            while (!reader.IsEof)
            {
                if (reader.ReadByte() != DW_OP_plus_uconst || result.Kind == DwarfProgramBasedLocation.LocationKind.Register)
                    return null;
                result.Offset += (int)reader.NextULEB128();
            }
            return result;
        }

        /// <summary>Writes the program as a list of operations, one per line</summary>
        public void SerializeToTextFile(StreamWriter writer, string indent)
        {
            var reader = new DecodingHelpers.DwarfStreamReader(program, swap);
            // A program cut off inside an operand still prints the operations before it, then a
            // "(truncated)" line.
            try
            {
                while (!reader.IsEof)
                    writer.WriteLine(indent + Disassemble(reader));
            }
            catch (EndOfStreamException)
            {
                writer.WriteLine(indent + "(truncated)");
            }
        }

        string Disassemble(DecodingHelpers.DwarfStreamReader reader)
        {
            int op = reader.ReadByte();
            // lit, reg and breg each span 32 opcodes with the number in the low bits; e.g. 0x75 is
            // DW_OP_breg5.
            if (op >= DW_OP_lit0 && op <= DW_OP_lit0 + 31)
                return "DW_OP_lit" + (op - DW_OP_lit0);
            if (op >= DW_OP_reg0 && op <= DW_OP_reg0 + 31)
                return "DW_OP_reg" + (op - DW_OP_reg0);
            if (op >= DW_OP_breg0 && op <= DW_OP_breg0 + 31)
                return string.Format("DW_OP_breg{0} {1}", op - DW_OP_breg0, reader.NextSLEB128());
            switch (op)
            {
                case DW_OP_addr: return string.Format("DW_OP_addr 0x{0:x}", reader.ReadIntegralValue(addressSize));
                case DW_OP_deref: return "DW_OP_deref";
                case 0x08: return "DW_OP_const1u " + reader.ReadIntegralValue(1);
                case 0x09: return "DW_OP_const1s " + (sbyte)reader.ReadIntegralValue(1);
                case 0x0a: return "DW_OP_const2u " + reader.ReadIntegralValue(2);
                case 0x0b: return "DW_OP_const2s " + (short)reader.ReadIntegralValue(2);
                case 0x0c: return "DW_OP_const4u " + reader.ReadIntegralValue(4);
                case 0x0d: return "DW_OP_const4s " + (int)reader.ReadIntegralValue(4);
                case 0x10: return "DW_OP_constu " + reader.NextULEB128();
                case 0x11: return "DW_OP_consts " + reader.NextSLEB128();
                case 0x22: return "DW_OP_plus";
                case DW_OP_plus_uconst: return "DW_OP_plus_uconst " + reader.NextULEB128();
                case DW_OP_regx: return "DW_OP_regx " + reader.NextULEB128();
                case DW_OP_fbreg: return "DW_OP_fbreg " + reader.NextSLEB128();
                case DW_OP_bregx: return string.Format("DW_OP_bregx {0} {1}", reader.NextULEB128(), reader.NextSLEB128());
                case 0x93: return "DW_OP_piece " + reader.NextULEB128();
                case DW_OP_call_frame_cfa: return "DW_OP_call_frame_cfa";
                case DW_OP_stack_value: return "DW_OP_stack_value";
                // 0xa3 and its GNU form 0xf3 share one layout: a ULEB128 length, then a nested
                // expression of that many bytes, which is skipped.
                case 0xa3:
                case 0xf3:
                    {
                        int length = (int)reader.NextULEB128();
                        reader.Seek(length, SeekOrigin.Current);
                        return string.Format("DW_OP_entry_value ({0} bytes)", length);
                    }
                default:
                    // An unknown opcode's operand size cannot be known, so the rest of the program
                    // is skipped instead of being misread as opcodes.
                    reader.Seek(0, SeekOrigin.End);
                    return string.Format("DW_OP 0x{0:x2} (not decoded)", op);
            }
        }

        public override string ToString() => BitConverter.ToString(program);
    }

    const int DW_OP_addr = 0x03, DW_OP_deref = 0x06, DW_OP_plus_uconst = 0x23, DW_OP_lit0 = 0x30, DW_OP_reg0 = 0x50, DW_OP_breg0 = 0x70,
        DW_OP_regx = 0x90, DW_OP_fbreg = 0x91, DW_OP_bregx = 0x92, DW_OP_call_frame_cfa = 0x9c, DW_OP_stack_value = 0x9f;
}

/// <summary>The location a DWARF expression evaluates to</summary>
public abstract class DwarfProgramBasedLocation
{
    public enum LocationKind
    {
        /// <summary>The value is in a register</summary>
        Register,
        /// <summary>The value is in memory at a register plus an offset</summary>
        RegisterRelative,
        /// <summary>The value is in memory at the frame base (DW_AT_frame_base of the function) plus an offset</summary>
        FrameBaseRelative,
        /// <summary>The value is in memory at the call frame address (from .debug_frame) plus an offset</summary>
        CallFrameRelative,
    }

    public LocationKind Kind { get; }
    public int Register { get; }
    /// <summary>
    /// Settable inside the assembly so RunProgram can add DW_OP_plus_uconst operands after
    /// construction.
    /// </summary>
    public int Offset { get; internal set; }

    protected DwarfProgramBasedLocation(LocationKind kind, int register, int offset)
    {
        Kind = kind;
        Register = register;
        Offset = offset;
    }

    public override string ToString()
    {
        switch (Kind)
        {
            case LocationKind.Register: return "r" + Register;
            // The {1:+0;-0} format always prints a sign, e.g. *(r6-16) or *(r7+8).
            case LocationKind.RegisterRelative: return string.Format("*(r{0}{1:+0;-0})", Register, Offset);
            case LocationKind.FrameBaseRelative: return string.Format("*(frame base{0:+0;-0})", Offset);
            default: return string.Format("*(CFA{0:+0;-0})", Offset);
        }
    }

    /// <summary>A location made of registers, offsets and dereferences, which a LocationList.ExpressionBuilder can hold</summary>
    public class XdiaLocationCaptureObject : DwarfProgramBasedLocation
    {
        public XdiaLocationCaptureObject(LocationKind kind, int register, int offset) : base(kind, register, offset)
        {
        }

        /// <summary>
        /// Adds this location to the builder. Into an empty builder it goes as the variable's location (memory locations get a dereference);
        /// into a builder holding a frame-base-relative location it goes as the frame base address the entries are relative to.
        /// </summary>
        public bool TryAppendTo(LocationList.ExpressionBuilder builder)
        {
            // Only a complete builder with no entries takes this as the variable's own location;
            // otherwise this is the frame base.
            bool isVariable = builder.State == LocationList.ExpressionBuilder.BuildState.Complete && builder.Build()?.Entries.Length == 0;
            // Register locations push no offset or dereference; RunProgram never gives them a
            // nonzero Offset.
            if (Kind == LocationKind.Register)
            {
                return builder.Push(new LocationList.LocationEntry.RegisterEntry(Register));
            }
            // A variable in memory needs its address dereferenced; for a frame base the offset is
            // added to what the builder already holds.
            if (isVariable)
                builder.PushDereference(Offset);
            else
                builder.AddOffset(Offset);
            switch (Kind)
            {
                case LocationKind.RegisterRelative:
                    return builder.Push(new LocationList.LocationEntry.RegisterEntry(Register));
                case LocationKind.FrameBaseRelative:
                    // A frame base cannot itself be relative to the frame base, so only a variable
                    // asks for the frame base.
                    return isVariable && builder.TrySetState(LocationList.ExpressionBuilder.BuildState.NeedsFrameBase);
                default:
                    // Call-frame-relative locations ask for the call frame address whether they
                    // are a variable or a frame base.
                    return builder.TrySetState(LocationList.ExpressionBuilder.BuildState.NeedsCallFrame);
            }
        }
    }
}
