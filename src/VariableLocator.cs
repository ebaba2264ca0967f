/*
 * Computes where a local variable of one function lives at a given program counter, as a
 * LocationList. The constructor reads the function's debug entry and decides how its frame base is
 * found. GetLocation reads the variable's DW_AT_location and runs the chosen expression into an
 * ExpressionBuilder. That attribute is either a single expression or an offset into a location
 * list, from which the best entry for the program counter is chosen. A pending frame-base need is
 * met by appending the function's frame-base expression. A call-frame need is met by finding the
 * .debug_frame FDE for the program counter and pushing its CFA register and offset.
 */
using System;
using System.Linq;
using ZalmeZa.ELFParser;
using MeldeTia.Tools;
using System.IO;

public class VariableLocator
{
    private readonly ElfContext context;
    private readonly DwarfIndexCache indexCache;
    private readonly DwarfExpressionFactory factory;
    private readonly DebugSymbolFile symbolFile;
    private readonly string functionName;
    private readonly bool frameBaseIsCfa;
    private readonly UnitHeader.UnitReader unitReader;
    /// <summary>
    /// Created on the first location-list lookup and reused for later variables.
    /// </summary>
    private ITokenRunner locationListReader;
    /// <summary>
    /// Null when the frame base is the CFA or the function has no DW_AT_frame_base block.
    /// </summary>
    private byte[] frameBaseExpression;
    public VariableLocator(ElfContext context, DwarfIndexCache indexCache, DwarfExpressionFactory factory, DebugSymbolFile symbolFile, int functionOffset, string functionName, bool frameBaseIsCfa)
    {
        this.context = context;
        this.indexCache = indexCache;
        this.factory = factory;
        this.symbolFile = symbolFile;
        this.functionName = functionName;
        this.frameBaseIsCfa = frameBaseIsCfa;
        unitReader = symbolFile.CreateReader(context);
        var functionRecord = unitReader.ReadEntryAfter(functionOffset, true);
        if (functionRecord == null)
            throw new Exception("Failed to load function record");
        // When the caller passes frameBaseIsCfa as true, the subprogram check and the frame-base
        // lookup are skipped entirely.
        if (!frameBaseIsCfa)
        {
            if (!DebugSymbolFile.IsSubprogramTag(functionRecord.Tag))
                throw new Exception(functionName + " is not a function");
            var attr = functionRecord.GetBlock(ZalmeZa.ELFParser.DwarfConstants.dwarf_attribute.DW_AT_frame_base);
            // A frame base consisting only of DW_OP_call_frame_cfa (0x9c) is treated as the CFA
            // directly instead of being kept as an expression.
            if (attr != null && attr.Length == 1 && attr[0] == 0x9c)
            {
                this.frameBaseIsCfa = true;
            }
            else
                frameBaseExpression = attr;
        }
    }

    public LocationList GetLocation(DebugSymbolFile.DebugRecord symbol, ulong programCounter = 0, LocationFlags flags = LocationFlags.None, StreamWriter textDumpStream = null, string indent = "")
    {
        if (symbol.IsFunction)
            throw new Exception(symbol.Name + " is not a variable");
        // FrameOffset is used as the debug-entry offset of the variable.
        return GetLocation(symbol.FrameOffset, symbol.Name, programCounter, flags, textDumpStream, indent);
    }

    public LocationList GetLocation(int debugSelector, string name, ulong programCounter = 0, LocationFlags flags = LocationFlags.None, StreamWriter textDumpStream = null, string indent = "")
    {
        var varNode = unitReader.ReadEntryAfter(debugSelector, true);

        DwarfProgramBasedLocation location = null;

        var attribute = varNode.Attributes.GetOrDefault(ZalmeZa.ELFParser.DwarfConstants.dwarf_attribute.DW_AT_location);
        if (attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase listOffset)
        {
            // A numeric DW_AT_location is an offset into the location lists; a block is the
            // expression itself.
            var offset = (long)listOffset.GetNumericValue();
            textDumpStream?.WriteLine($"{indent}{functionName}::{name} has a location list at 0x{offset:x}");
            if (locationListReader == null)
                locationListReader = factory.ResolveLocationLists(context, symbolFile.CompileUnit.Language, (unitReader.Header.Version >= 5));
            if (locationListReader == null)
                return null;
            // The unit's low address seeds the list's base address.
            var entries = locationListReader.Run(offset, symbolFile.CompileUnit.LowAddress, true);

            //Prefer non-default entries since they are more precise
            LocationListEntry exactEntry = default, fallbackEntry = default, defaultEntry = default, lastEntry = default;
            // The selection order is: the first entry containing the PC; otherwise an entry ending
            // exactly at the PC; otherwise the all-ones default entry; otherwise, with
            // AllowFallback, the earliest-starting entry, the longest on ties. With entries
            // [0x100,0x120) and [0x120,0x140), PC 0x120 picks the second entry as exact, and PC
            // 0x140 picks it as lastEntry.
            byte[] result;
            foreach (var e in entries.EnsureNotNull())
            {
                if (textDumpStream != null)
                {
                    textDumpStream.WriteLine($"{indent}\t[location list entry for 0x{e.Start:x8}-0x{e.End:x8} <{e.Length}-byte program>]");
                    factory.CreateExpression(e.Expression, symbolFile.CompileUnit, context.Options).SerializeToTextFile(textDumpStream, indent + "\t\t");
                }
                if (e.Contains(programCounter) && exactEntry.Expression == null)
                {
                    exactEntry = e;
                    // Without a dump stream, the search stops at the first exact match. With one,
                    // the rest of the list is still walked so it can be printed.
                    if (textDumpStream == null)
                        break;
                    textDumpStream.WriteLine($"{indent}\t=== result@0x{programCounter:x8}: {location} ===");
                    textDumpStream.WriteLine($"{indent}Showing the remaining entries for debuging purposes");
                }
                // Ranges are half-open, so a PC equal to End is not contained. Recording the entry
                // here keeps it as the next choice.
                if (e.End == programCounter)
                    lastEntry = e;
                if (e.IsBaseAddress)
                    defaultEntry = e;
                else
                    if ((fallbackEntry.Expression == null) || (e.Start < fallbackEntry.Start) || ((e.Start == fallbackEntry.Start) && (e.End > fallbackEntry.End)))
                    fallbackEntry = e;
            }
            result = exactEntry.Expression ?? lastEntry.Expression ?? defaultEntry.Expression;
            if ((result == null) && (flags & LocationFlags.AllowFallback) != 0)
                result = fallbackEntry.Expression;
            if (result != null)
            {
                textDumpStream?.WriteLine($"{indent}Running a DWARF program...");
                location = factory.CreateExpression(result, symbolFile.CompileUnit, context.Options).RunProgram();
            }
        }
        else if (attribute is UnitHeader.RawEntry.Attribute2.BlockAttribute program)
        {
            if (textDumpStream != null)
            {
                textDumpStream.WriteLine($"{indent}{functionName}::{name} has a single location program:");
                factory.CreateExpression(program.Data, symbolFile.CompileUnit, context.Options).SerializeToTextFile(textDumpStream, indent + "\t");
            }
            location = factory.CreateExpression(program.Data, symbolFile.CompileUnit, context.Options).RunProgram();
        }

        var captured = new LocationList.ExpressionBuilder();
        // Anything other than a capture object yields null, and so does a capture that cannot be
        // appended. This includes a missing location attribute.
        if (!(location is DwarfProgramBasedLocation.XdiaLocationCaptureObject capture) || !capture.TryAppendTo(captured))
            return null;

        textDumpStream?.WriteLine($"{indent}DWARF location expression translated to {captured}");
        bool requiredFrameRelative = false;
        if (captured.State == LocationList.ExpressionBuilder.BuildState.NeedsFrameBase)
        {
            // This flag is recorded so that RequiresFrameBase can be set on the built list.
            requiredFrameRelative = true;
            if (frameBaseIsCfa)
                captured.SetState(LocationList.ExpressionBuilder.BuildState.NeedsCallFrame);
            else if (frameBaseExpression != null)
            {
                // Resetting to Complete before appending unblocks Build. Any state the frame-base
                // capture sets is then handled by the call-frame step below.
                captured.SetState(LocationList.ExpressionBuilder.BuildState.Complete);
                if (!(factory.CreateExpression(frameBaseExpression, symbolFile.CompileUnit, context.Options).RunProgram() is DwarfProgramBasedLocation.XdiaLocationCaptureObject frameBase) || !frameBase.TryAppendTo(captured))
                    return null;
            }
            else
                return null;
            textDumpStream?.WriteLine($"{indent}Resolved frame base. New location: {captured}");
        }

        if (captured.State == LocationList.ExpressionBuilder.BuildState.NeedsCallFrame)
        {
            textDumpStream?.WriteLine($"{indent}Resolving CFA @0x{programCounter:x8}...");

            var debugFrame = context.FindSection(".debug_frame", false);
            if (debugFrame == null)
                return null;

            var dwarfDataReader = new DwarfLowLevelReader(factory, debugFrame, symbolFile.CompileUnit.Language, context.Options);

            // Gets a starting FDE index in auxTables for the PC by searching on Address. The
            // result is -1 when there is no cache or table.
            int fdeIndex = indexCache?.auxTables?.BinarySearchForLowerBound(programCounter, (d, pc) => d.Address.CompareTo(pc)) ?? -1;
            // Moves forward while the next FDE still starts at or before the PC. Starting from
            // index 0 with addresses 0x100, 0x200 and 0x300 and a PC of 0x250, the walk stops at
            // index 1.
            while ((fdeIndex >= 0) && (fdeIndex < indexCache.auxTables.Length - 1))
            {
                if (indexCache.auxTables[fdeIndex + 1].Address <= programCounter)
                    fdeIndex++;
                else
                    break;
            }
            // Walks backwards from that FDE until one covers the PC.
            while ((fdeIndex >= 0) && (fdeIndex < indexCache.auxTables.Length))
            {
                var item = indexCache.auxTables[fdeIndex];

                // An FDE that starts after the PC ends the lookup with null.
                if (item.Address > programCounter)
                {
                    textDumpStream?.WriteLine($"{indent}FDE for 0x{item.Address:x8} exceeds PC. Stopping.");
                    return null;
                }

                var breadcrumb = dwarfDataReader.ReadEntryAtOffsetUnsafe(item.RecordOffset) as DwarfLowLevelReader.DwarfFdeRecord;

                if (breadcrumb?.DeclaringCie == null)
                {
                    textDumpStream?.WriteLine($"{indent}FDE for 0x{item.Address:x8} is empty");
                    return null;
                }

                if (textDumpStream != null)
                {
                    textDumpStream.WriteLine($"{indent}Loaded FDE for 0x{item.Address:x8} from offset {item.RecordOffset}");
                    breadcrumb.DebugDump(textDumpStream, indent + "\t");
                }
                // An FDE that ends before the PC, or one whose CIE cannot be read, moves the
                // search to the previous FDE.
                if (breadcrumb.FinalPC < programCounter)
                {
                    textDumpStream?.WriteLine($"{indent}FDE ends before PC. Continuing...");
                }
                else if (!(dwarfDataReader.ReadEntryAtOffsetUnsafe(breadcrumb.CieOffset) is DwarfLowLevelReader.DwarfCieRecord cie))
                {
                    textDumpStream?.WriteLine($"{indent}No CIE at offset {breadcrumb.CieOffset}.");
                }
                else
                {
                    if (textDumpStream != null)
                    {
                        textDumpStream.WriteLine($"{indent}Got CIE at offset {breadcrumb.CieOffset}.");
                        cie.DebugDump(textDumpStream, indent + "\t");
                    }

                    var currentRow = DwarfLowLevelReader.GenerateRow(factory, cie, breadcrumb, context.Options, programCounter);

                    // Without a CFI row for the PC, the CFA cannot be expressed, so no location is
                    // returned.
                    if (currentRow.Row == null)
                        return null;

                    textDumpStream?.WriteLine($"{indent}CFI row for 0x{programCounter:x8}: {currentRow}");

                    // The offset is added before the register is pushed because Build reverses the
                    // stack, giving [register, +offset, ...] as ToLocation expects. AddOffset also
                    // merges this offset with one already on top.
                    if (currentRow.Row.AdditionalConstantOffset != 0)
                        captured.AddOffset(currentRow.Row.AdditionalConstantOffset);
                    captured.Push(new LocationList.LocationEntry.RegisterEntry(currentRow.Row.CanonicalFrameAddressRegister));
                    // Marking the builder Complete is what lets Build return a list. If no FDE
                    // matches, the state stays NeedsCallFrame and Build returns null.
                    captured.SetState();
                    break;
                }

                fdeIndex--;
            }
        }
        var finalLocation = captured.Build();
        textDumpStream?.WriteLine($"{indent}Final location for {name} @0x{programCounter:x8}: {finalLocation}");
        // RequiresFrameBase is set only when the build succeeded.
        if (finalLocation != null && requiredFrameRelative)
            finalLocation.RequiresFrameBase = true;
        return finalLocation;
    }
    [Flags]
    public enum LocationFlags
    {
        None = 0,
        /// <summary>
        /// Use the earliest non-default location if no other match is found for the current program counter
        /// </summary>
        AllowFallback = 1,
    }
}
