/*
 * Extracts gcov coverage descriptors from ELF objects or archives so they can be stored apart from
 * the code. FindNativeInitAndExitMethods finds the functions that reference __gcov_init or
 * __gcov_exit and collects the .data locations they point at. TryParseDetachedSectionMapping
 * checks each location against the gcov_info layout for the detected GCC version and, with
 * TryMapFunctionInfo, copies it into a BlockBuilder whose pointers become relocations. Detach runs
 * ReadObjectCoverage on each input and writes the result, after a fixed signature, to a .sc0 file.
 * It can also rename .init_array/.fini_array sections that only call those functions, and at the
 * end it writes a list of all .sc0 paths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using MeldeTia.Tools;

//GCC format reference: https://gcc.gnu.org/onlinedocs/gccint/Profile.html

public partial class GcovDetacher
{
    /// <summary>
    /// Extension that Detach puts on each input file's path to name that file's detached-coverage
    /// output.
    /// </summary>
    public const string CoverageFileExtension = ".sc0";
    /// <summary>
    /// Extension of the list file that Detach derives from outputPath; the file holds one .sc0 path
    /// per line.
    /// </summary>
    public const string ListFileExtension = ".sclist";

    //Detached coverage files are prefixed with a fixed signature that includes the format version.
    //This way we can change the format in future without breaking parsing of older builds.
    static readonly byte[] Signature = Encoding.UTF8.GetBytes("XXDETACHEDCOVERAGEv100");

    /// <summary>
    /// Builds a flat byte image together with the relocations and symbol table needed to rebuild
    /// pointers in it. Each AddBytes call appends data, and each Write call patches four bytes that
    /// must already have been appended.
    /// </summary>
    class BlockBuilder
    {
        /// <summary>
        /// Position of an appended block, counted in bytes from the start of the image.
        /// </summary>
        public struct BlockRef
        {
            public int Offset;
            public override string ToString()
            {
                return Offset.ToString();
            }
        }

        /// <summary>
        /// Image bytes; every BlockRef offset and relocation offset indexes into this list.
        /// </summary>
        List<byte> _data = new List<byte>();
        /// <summary>
        /// One entry per patched four-byte slot, in the order the slots were written.
        /// </summary>
        List<ObjectCoverage.Relocation> _relocations = new List<ObjectCoverage.Relocation>();
        /// <summary>
        /// Names referenced by String relocations; the value stored in such a slot is the entry's
        /// index here.
        /// </summary>
        List<ObjectCoverage.SymbolEntry> _targets = new List<ObjectCoverage.SymbolEntry>();
        Dictionary<string, int> _targetNames = new Dictionary<string, int>();

        /// <summary>
        /// Appends up to byteCount bytes starting at offset, limited to what the buffer holds, and
        /// returns where they begin. For example, with 40 bytes already stored, a 24-byte copy
        /// returns Offset 40 and leaves 64 stored. A start past the end of the buffer appends
        /// nothing but still returns the current end.
        /// </summary>
        public BlockRef AddBytes(byte[] buffer, int offset, int byteCount)
        {
            BlockRef result = new BlockRef { Offset = _data.Count };
            int count = Math.Min(byteCount, buffer.Length - offset);
            if (count < 0)
                count = 0;
            for (int i = 0; i < count; i++)
                _data.Add(buffer[offset + i]);
            return result;
        }

        public BlockRef AddBytes(byte[] bytes)
        {
            return AddBytes(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Replaces the four bytes at offset with value in BitConverter's host byte order; that
        /// range must already exist in _data or the list indexer throws.
        /// </summary>
        void OverwriteData(int offset, int value)
        {
            var bytes = BitConverter.GetBytes(value);
            for (int i = 0; i < bytes.Length; i++)
                _data[i + offset] = bytes[i];
        }

        /// <summary>
        /// Makes the slot at from+offset hold the image offset of 'to', and records a Data
        /// relocation so a reader can turn it back into an address.
        /// </summary>
        public void WritePointer(BlockRef from, int offset, BlockRef to)
        {
            OverwriteData(from.Offset + offset, to.Offset);
            _relocations.Add(new ObjectCoverage.Relocation(ObjectCoverage.RelocKind.Data, from.Offset + offset));
        }

        /// <summary>
        /// The slot receives an index into _targets instead of an address. A new SymbolEntry is
        /// appended when _targetNames has no entry for the name, and a String relocation marks the
        /// slot.
        /// </summary>
        void AddExternalPointer(int positionInData, string symbol, int size)
        {
            if (!_targetNames.TryGetValue(symbol, out var targetIndex))
            {
                targetIndex = _targets.Count;
                _targets.Add(new ObjectCoverage.SymbolEntry
                {
                    Name = symbol,
                    Size = size,
                });
            }
            OverwriteData(positionInData, targetIndex);
            _relocations.Add(new ObjectCoverage.Relocation(ObjectCoverage.RelocKind.String, positionInData));
        }

        /// <summary>
        /// Size -1 marks the entry as unsized (see SymbolEntry.IsUnsized).
        /// </summary>
        public void WriteString(BlockRef from, int offset, string symbol)
        {
            AddExternalPointer(from.Offset + offset, symbol, -1);
        }

        /// <summary>
        /// Used for counter arrays, where size is the byte length the referenced symbol must cover.
        /// </summary>
        public void WriteSymbolRef(BlockRef from, int offset, string symbol, int size)
        {
            AddExternalPointer(from.Offset + offset, symbol, size);
        }

        /// <summary>
        /// Takes a snapshot of the builder; ToArray copies the lists, so later calls on the builder
        /// leave the returned arrays unchanged.
        /// </summary>
        public ObjectCoverage ToGcovInfo()
        {
            return new ObjectCoverage
            {
                Data = _data.ToArray(),
                Symbols = _targets.ToArray(),
                Relocations = _relocations.ToArray()
            };
        }
    }

    /// <summary>
    /// Extracts detached gcov coverage blocks from an object file or library
    /// </summary>
    /// <param name="objectFile">Path to the .a or object/ELF file</param>
    /// <param name="patchedMethods">If passed, this argument is filled with the names of the .init_array/.fini_array sections that only reference the coverage initializers.</param>
    /// <returns>An array of detached coverage blocks (empty if no information was found)</returns>
    public ObjectCoverage[] ReadObjectCoverage(string objectFile, Dictionary<string, PatchedMethodInfo> patchedMethods)
    {
        List<ObjectCoverage> blocks = new List<ObjectCoverage>();
        using (var elf = new ElfContext(objectFile, DecodingHelpers.ElfReaderOptions.AllFiles, (SectionEntry[])null, true))
        {
            // A file the ELF reader cannot handle yields no blocks rather than an error.
            if (!elf.IsValid)
                return new ObjectCoverage[0];

            // Undefined symbols are kept in scope, which lets FindByName see __gcov_init and
            // __gcov_exit in objects that only call them.
            ScopeFlags scope = ScopeFlags.Empty;
            scope.IncludeUndefined = true;
            scope.NameSectionSymbols = true;
            BinaryImage parser = new BinaryImage(elf, scope);

            var infoBlocks = FindNativeInitAndExitMethods(parser, out var nativeMethods);
            int detachedBlocks = 0;
            // A block that fails validation comes back null and is skipped. An exception from one
            // block is reported through Diagnostic, and the loop continues with the next block.
            foreach (var infoBlock in infoBlocks)
            {
                try
                {
                    var block = TryParseDetachedSectionMapping(parser, infoBlock);
                    if (block != null)
                    {
                        blocks.Add(block.ToGcovInfo());
                        detachedBlocks++;
                    }
                }
                catch (Exception ex)
                {
                    ReportDiagnostic(ex.Message);
                }
            }

            // Sections are marked only when at least one block was detached and the caller passed
            // a dictionary. A section qualifies only if it has relocations and every one of them
            // targets a function accepted in nativeMethods. Detach only checks the keys, so the
            // value is left at default.
            if (detachedBlocks > 0 && patchedMethods != null)
            {
                foreach (var sec in parser.Sections)
                    if (sec.Name.StartsWith(".init_array") || sec.Name.StartsWith(".fini_array"))
                    {
                        var affected = DataExtensions.ArrayWhere(sec.Symbols, rel => nativeMethods.ContainsKey(rel.SymbolIndex));
                        if (affected.Length != 0 && affected.Length == sec.Symbols.Length)
                        {
                            patchedMethods[sec.Name] = default;
                        }
                    }
            }
        }

        return blocks.ToArray();
    }

    /// <summary>
    /// Receives parser messages, including each rejected field; nothing is raised when no handler
    /// is attached.
    /// </summary>
    public event Action<string> Diagnostic;

    private void ReportDiagnostic(string message)
    {
        Diagnostic?.Invoke(message);
    }

    /// <summary>
    /// Formats a rejected field in hex; for example, value 5 gives "Unexpected gcov_fn_info::key:
    /// 0x00000005 ". The relocation's symbol index is appended when the reference HasCategory.
    /// </summary>
    private void UnexpectedAssignment(string what, string field, uint value, MemberReference reference)
    {
        string s = $"Unexpected {what}::{field}: 0x{value:x8} ";
        if (reference.HasCategory)
            s += $" [-> #{reference.SymbolIndex}]";
        ReportDiagnostic(s);
    }

    /// <summary>
    /// Validates one gcov_fn_info and copies it into map. Fields are read as consecutive 32-bit
    /// words: key, ident, lineno_checksum, cfg_checksum, ctrs[0].num and ctrs[0].values, so taken
    /// ends at 24 bytes. Only key and values may carry a relocation; the four words between them
    /// must be plain constants. On the first mismatch it returns false with a diagnostic, before
    /// anything is appended to map.
    /// </summary>
    bool TryMapFunctionInfo(BinaryImage parser, BinaryImage.SectionPosition object_info_section, BinaryImage.SectionPosition object_info_struct_position, BlockBuilder map, BlockBuilder.BlockRef infoStructure, out BlockBuilder.BlockRef result)
    {
        int taken = 0;
        result = default;
        if (!object_info_struct_position.TryReadUInt32(ref taken, out uint keyRef, out var keyPtr) || !keyPtr.HasCategory)
        {
            UnexpectedAssignment("gcov_fn_info", "key", keyRef, keyPtr);
            return false;
        }

        // The key must resolve back to the gcov_info section position being parsed; a key pointing
        // anywhere else rejects the record.
        var keyPtrStruct = parser.ResolveRelocation(keyPtr, keyRef, false);
        if (!keyPtrStruct.SameLocation(object_info_section))
        {
            ReportDiagnostic($"Unexpected gcov_fn_info::key: {keyPtrStruct}");
            return false;
        }

        // These names are used only in the diagnostic text.
        foreach (var name in new[] { "ident", "lineno_checksum", "cfg_checksum" })
            if (!object_info_struct_position.TryReadUInt32(ref taken, out uint refValue, out var refx) || refx.HasCategory)
            {
                UnexpectedAssignment("gcov_fn_info", name, refValue, refx);
                return false;
            }

        if (!object_info_struct_position.TryReadUInt32(ref taken, out uint num_ctrs, out var numRef) || numRef.HasCategory)
        {
            UnexpectedAssignment("gcov_fn_info", "ctrs[0].num", num_ctrs, numRef);
            return false;
        }

        // Remembered so the counter pointer can later be replaced by a symbol reference at this
        // same offset, 20 bytes in.
        int pointerToCounterArray = taken;
        if (!object_info_struct_position.TryReadUInt32(ref taken, out uint ctrs, out var ctrsRef) || !ctrsRef.HasCategory)
        {
            UnexpectedAssignment("gcov_fn_info", "ctrs[0].values", ctrs, ctrsRef);
            return false;
        }

        //The coverage counters may go to another ELF section
        var symbol = parser.Symbols.FindByIndex(ctrsRef.SymbolIndex);
        // The relocation's symbol is refined using the in-place value ctrs. The resulting name,
        // not an address, is what gets stored.
        symbol = parser.FindSymbol(symbol, ctrs, true);

        if (symbol.Name == null)
        {
            ReportDiagnostic($"Failed to resolve target symbol name for {ctrsRef}");
            return false;
        }

        // Each counter takes 8 bytes, so num_ctrs 5 gives 40. A symbol longer than that is
        // rejected, while a length of 0 or anything up to 40 passes.
        int expectedSize = (int)num_ctrs * 8;
        if (symbol.Length != 0 && (int)symbol.Length > expectedSize)
        {
            ReportDiagnostic($"Mismatching counter symbol size: {symbol.Length}, expected {expectedSize}");
            return false;
        }

        // Copies the 24 validated bytes. The key slot at offset 0 is then pointed at the copied
        // gcov_info, and the values slot becomes a sized reference to the counter symbol by name.
        var functionInfoStructure = map.AddBytes(object_info_struct_position.Section.Data, (int)object_info_struct_position.Offset, taken);
        map.WritePointer(functionInfoStructure, 0, infoStructure);
        map.WriteSymbolRef(functionInfoStructure, pointerToCounterArray, symbol.Name, expectedSize);

        result = functionInfoStructure;
        return true;
    }

    /// <summary>
    /// Validates a candidate gcov_info and rebuilds it as a relocatable image, or returns null with
    /// a diagnostic. The header is read word by word: version, next, stamp, a checksum (only from
    /// 12.0 on), filename, the merge table, n_functions and the functions pointer. For versions
    /// 12.0 to 13.x, filename sits at 16, the merge table at 20, n_functions at 52 and functions at
    /// 56, giving 60 bytes. Below 10.0, filename sits at 12 and is followed by 9 merge words, which
    /// also gives 60 bytes.
    /// </summary>
    BlockBuilder TryParseDetachedSectionMapping(BinaryImage parser, BinaryImage.SectionPosition object_info_section)
    {
        //Newer GCC versions contain additional 'checksum' field that changes the structure layout.

        int taken = 0;
        BlockBuilder builder = new BlockBuilder();
        ReportDiagnostic($"Checking if {object_info_section} is a valid gcov_info block...");
        // Rejects a version word that is zero or relocated; next must be an unrelocated 0, and
        // stamp must be a nonzero plain value.
        if (!object_info_section.TryReadUInt32(ref taken, out uint gcc_version, out var versionRef) || gcc_version == 0 || versionRef.HasCategory)
        {
            UnexpectedAssignment("gcov_info", "version", gcc_version, versionRef);
            return null;
        }

        // The host-order bytes of the version word go to ObjectCoverage.ParseVersion, and the
        // resulting string selects the layout below.
        string formatVersion = ObjectCoverage.ParseVersion(BitConverter.GetBytes(gcc_version));

        if (!object_info_section.TryReadUInt32(ref taken, out uint next, out var nextRef) || next != 0 || nextRef.HasCategory)
        {
            UnexpectedAssignment("gcov_info", "next", next, nextRef);
            return null;
        }

        if (!object_info_section.TryReadUInt32(ref taken, out uint stamp, out var stampRef) || stamp == 0 || stampRef.HasCategory)
        {
            UnexpectedAssignment("gcov_info", "stamp", stamp, stampRef);
            return null;
        }

        // From 12.0 on, an extra nonzero checksum word follows stamp and moves every later field
        // by 4 bytes; ObjectCoverage.FileName applies the same shift when reading the image back.
        if (NaturalStringComparer.Compare(formatVersion, "12.0", false) >= 0)
        {
            if (!object_info_section.TryReadUInt32(ref taken, out uint checksum, out var checksumRef) || checksum == 0 || checksumRef.HasCategory)
            {
                UnexpectedAssignment("gcov_info", "checksum", checksum, checksumRef);
                return null;
            }
        }

        int offsetOfFilename = taken;
        if (!object_info_section.TryReadUInt32(ref taken, out uint filenameAddr, out var filenameRef) || !filenameRef.HasCategory)
        {
            UnexpectedAssignment("gcov_info", "filename", filenameAddr, filenameRef);
            return null;
        }

        // The filename must be a relocated pointer to a string ending in .gcda, in any case; a
        // null string also fails this check.
        string filename = parser.ResolveRelocation(filenameRef, filenameAddr, false).ReadString(0, null);
        if (filename?.EndsWith(".gcda", StringComparison.InvariantCultureIgnoreCase) != true)
        {
            ReportDiagnostic($"Invalid gcda filename: {filename}");
            return null;
        }

        int offsetOfMergeFunctions = taken;
        int mergeFunctionCount;
        // Below 10.0 the merge table has nine entries, from 10.0 up to 13.x it has eight, and from
        // 14.0 on it has nine. For example, a 13.2 build reads eight words, so n_functions follows
        // at 20 + 32 = 52.
        if (NaturalStringComparer.Compare(formatVersion, "10.0", false) < 0)
        {
            mergeFunctionCount = 9;
        }
        else if (NaturalStringComparer.Compare(formatVersion, "14.0", false) < 0)
        {
            mergeFunctionCount = 8;
        }
        else
        {
            mergeFunctionCount = 9;
        }

        List<string> mergeFunctionAddresses = new List<string>();
        for (int i = 0; i < mergeFunctionCount; i++)
        {
            // Each merge entry is either an unrelocated zero or a relocated pointer. Its symbol
            // name is collected, and a null name leaves the copied word unchanged in the image.
            if (!object_info_section.TryReadUInt32(ref taken, out uint mergeFunctionAddr, out var mergeFunctionAddrRef) || (mergeFunctionAddr != 0 && !mergeFunctionAddrRef.HasCategory))
            {
                UnexpectedAssignment("gcov_info", $"merge[{i}]", mergeFunctionAddr, mergeFunctionAddrRef);
                return null;
            }
            mergeFunctionAddresses.Add(parser.FindSymbol(parser.Symbols.FindByIndex(mergeFunctionAddrRef.SymbolIndex), mergeFunctionAddr, true).Name);
        }

        if (!object_info_section.TryReadUInt32(ref taken, out uint n_functions, out var n_functionsRef) || n_functions == 0 || n_functionsRef.HasCategory)
        {
            UnexpectedAssignment("gcov_info", "n_functions", n_functions, n_functionsRef);
            return null;
        }

        int offsetOfFunctions = taken;
        if (!object_info_section.TryReadUInt32(ref taken, out uint functionsInfoAddr, out var functionsInfoAddrRef) || !functionsInfoAddrRef.HasCategory)
        {
            UnexpectedAssignment("gcov_info", "functions", functionsInfoAddr, functionsInfoAddrRef);
            return null;
        }

        // The builder is new and empty, so the copied header always starts at image offset 0,
        // which ObjectCoverage.Version and FileName rely on. The filename is appended right after
        // it with a terminating NUL.
        var infoStructure = builder.AddBytes(object_info_section.Section.Data, (int)object_info_section.Offset, taken);
        var filenameStructure = builder.AddBytes(Encoding.UTF8.GetBytes(filename + "\0"));

        // Merge entries with a non-null name become String references; entry i sits at
        // offsetOfMergeFunctions + 4*i.
        builder.WritePointer(infoStructure, offsetOfFilename, filenameStructure);
        for (int i = 0; i < mergeFunctionAddresses.Count; i++)
        {
            if (mergeFunctionAddresses[i] != null)
                builder.WriteString(infoStructure, offsetOfMergeFunctions + i * 4, mergeFunctionAddresses[i]);
        }

        // functions points to an array of n_functions pointers. Each is resolved to a gcov_fn_info
        // and mapped in order, and one bad entry discards the whole block.
        var functionsInfoSection = parser.ResolveRelocation(functionsInfoAddrRef, functionsInfoAddr, false);
        List<BlockBuilder.BlockRef> functionInfos = new List<BlockBuilder.BlockRef>();
        int functionsTaken = 0;
        for (int i = 0; i < n_functions; i++)
        {
            if (!functionsInfoSection.TryReadUInt32(ref functionsTaken, out uint functionRef, out var functionInfoRef) || !functionInfoRef.HasCategory)
            {
                UnexpectedAssignment("gcov_info", $"functions[{i}]", functionRef, functionInfoRef);
                return null;
            }

            var functionInfo = parser.ResolveRelocation(functionInfoRef, functionRef, false);
            if (!TryMapFunctionInfo(parser, object_info_section, functionInfo, builder, infoStructure, out var newFunction))
            {
                ReportDiagnostic($"Invalid function #{i}");
                return null;
            }

            functionInfos.Add(newFunction);
        }

        //Build the array referenced from 'functions'.

        var functionInfosStructure = builder.AddBytes(new byte[functionInfos.Count * 4]);
        // A zeroed array of 4 bytes per function is appended after all function records. The
        // header's functions slot points to it, and each element is then pointed at its record.
        // For example, three functions give a 12-byte array with Data relocations at its offsets
        // 0, 4 and 8.
        builder.WritePointer(infoStructure, offsetOfFunctions, functionInfosStructure);

        for (int i = 0; i < functionInfos.Count; i++)
            builder.WritePointer(functionInfosStructure, i * 4, functionInfos[i]);

        return builder;
    }

    /// <summary>
    /// Returns the .data locations referenced from functions that call __gcov_init or __gcov_exit,
    /// and fills nativeMethods with those of these functions whose relocations touch nothing else.
    /// Without a __gcov_init symbol nothing is searched. __gcov_exit is optional and is ignored
    /// when its index is 0.
    /// </summary>
    HashSet<BinaryImage.SectionPosition> FindNativeInitAndExitMethods(BinaryImage parser, out Dictionary<int, ProcedureInfo> nativeMethods)
    {
        HashSet<BinaryImage.SectionPosition> result = new HashSet<BinaryImage.SectionPosition>();
        nativeMethods = new Dictionary<int, ProcedureInfo>();
        ProcedureInfo gcov_init = parser.Symbols.FindByName("__gcov_init");
        ProcedureInfo gcov_exit = parser.Symbols.FindByName("__gcov_exit");
        if (gcov_init.Name == null)
            return result;

        foreach (var section in parser.GetSectionsWithSymbols())
        {
            // Maps each function that contains such a call to true when the call was to
            // __gcov_exit; a later relocation in the same function overwrites the flag.
            Dictionary<ProcedureInfo, bool> candidates = new Dictionary<ProcedureInfo, bool>();
            foreach (var reloc in section.Symbols)
            {
                bool isInit = reloc.SymbolIndex == gcov_init.Index;
                bool isExit = gcov_exit.Index != 0 && reloc.SymbolIndex == gcov_exit.Index;

                if (isInit || isExit)
                {
                    //Thumb function symbols have bit 0 set, so a call at the very start of the function (-Os: 'b __gcov_exit') lies below the symbol value
                    var function = section.SymbolIndex.FindContaining((reloc.Address + section.Address) | 1, true);
                    if (function.Name != null)
                        candidates[function] = !isInit;
                }
            }

            foreach (var kv in candidates)
            {
                var function = kv.Key;
                var isExit = kv.Value;
                bool isValid = true;
                // Every relocation inside the candidate function is checked. The 32-bit word at
                // the relocation address is read as the in-place value before resolving. Targets
                // in a section whose name starts with .data are collected as gcov_info candidates.
                foreach (var reloc in section.GetSymbolsContaining(function))
                {
                    uint symbolNameOffset = BitConverter.ToUInt32(section.Data, (int)reloc.Address);
                    var target = parser.ResolveRelocation(reloc, symbolNameOffset, false);
                    if (target.Section?.Name?.StartsWith(".data") ?? false)
                    {
                        result.Add(target);
                    }
                    else if (reloc.SymbolIndex != 0 && reloc.SymbolIndex != gcov_init.Index) // symbol 0: R_ARM_V4BX on ARMv4T's 'bx lr'
                    {
                        // Any other relocated symbol disqualifies the function, except __gcov_exit
                        // inside a function flagged as an exit caller. Symbol 0 and __gcov_init
                        // are tolerated.
                        if (!isExit || reloc.SymbolIndex != gcov_exit.Index)
                            isValid = false;
                    }
                }

                // Keyed by symbol index so ReadObjectCoverage can match .init_array/.fini_array
                // relocations against it.
                if (isValid)
                {
                    nativeMethods[function.Index] = function;
                }
            }
        }
        return result;
    }


    /// <summary>
    /// Totals for one Detach run. FileCount counts every existing input, including those skipped as
    /// up to date, while BlockCount counts only blocks read during this run.
    /// </summary>
    public struct DetachStats
    {
        public int FileCount;
        public int BlockCount;

        public override string ToString()
        {
            return $"Detached {BlockCount} coverage information blocks from {FileCount} object files.";
        }
    }


    /// <summary>
    /// Wrapper that BlockSerializer writes after the signature; its layout must match what
    /// ReadDetachedCoverage deserializes.
    /// </summary>
    private struct CoveragePayload
    {
        public ObjectCoverage[] Coverage;
    }

    /// <summary>
    /// Processes each existing file named by sourceLibraryPaths, which may contain semicolon lists
    /// and wildcards, and writes a .sc0 file beside it. Missing files are ignored and not counted.
    /// The list file receives every .sc0 path, whether fresh or skipped.
    /// </summary>
    public DetachStats Detach(string outputPath, IEnumerable<string> sourceLibraryPaths, NodeFlags flags)
    {
        List<string> filesToPatch = new List<string>();
        DetachStats result = new DetachStats();
        foreach (var path in FileUtilities.ExpandWildcards(FileUtilities.SplitSemicolonList(sourceLibraryPaths)))
        {
            if (!File.Exists(path))
                continue;

            var target = Path.ChangeExtension(path, CoverageFileExtension);
            filesToPatch.Add(target);

            result.FileCount++;

            // With Primary set, an output at least as new as its input is kept as is; for example,
            // a .sc0 written after the last rebuild of its .a file is not regenerated.
            if ((flags & NodeFlags.Primary) != 0 && File.Exists(target) && File.GetLastWriteTime(target) >= File.GetLastWriteTime(path))
                continue;

            Dictionary<string, PatchedMethodInfo> patchedFunctions = null;
            // Sections are collected and renamed only when Secondary is set.
            if ((flags & NodeFlags.Secondary) != 0)
                patchedFunctions = new Dictionary<string, PatchedMethodInfo>();

            var mappings = ReadObjectCoverage(path, patchedFunctions) ?? new ObjectCoverage[0];

            result.BlockCount += mappings.Length;

            // Matching sections get a .detached. prefix and the ELF is saved in place. The
            // original modification time is then restored, so timestamp checks on the input, such
            // as the Primary check above, still see its pre-rename time.
            if (patchedFunctions != null && patchedFunctions.Count > 0)
            {
                var lastWriteTime = File.GetLastWriteTime(path);
                var elfFile = new ElfFile(path, DecodingHelpers.ElfReaderOptions.AllFiles);
                foreach (var section in elfFile.AllSections)
                {
                    if (patchedFunctions.TryGetValue(section.Name, out var block))
                        elfFile.SetSectionName(section, ".detached." + section.Name);
                }
                elfFile.Save(null);
                File.SetLastWriteTime(path, lastWriteTime);
            }

            // FileMode.Create truncates any earlier output. The signature is written before the
            // payload so ReadDetachedCoverage can reject other files.
            var data = BlockSerializer.Serialize(new CoveragePayload { Coverage = mappings }, BlockSerializer.SerializeOptions.None);

            using (var fs = new FileStream(target, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                fs.Write(Signature, 0, Signature.Length);
                fs.Write(data, 0, data.Length);
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
        File.WriteAllLines(Path.ChangeExtension(outputPath, ListFileExtension), filesToPatch.ToArray());

        return result;
    }

    /// <summary>
    /// Accepts only files that begin with the exact Signature bytes, throwing otherwise, and
    /// deserializes the payload that follows them.
    /// </summary>
    public static ObjectCoverage[] ReadDetachedCoverage(string fileName)
    {
        var bytes = File.ReadAllBytes(fileName);
        if (bytes.Length < Signature.Length)
            throw new Exception("Invalid " + fileName);
        for (int i = 0; i < Signature.Length; i++)
            if (bytes[i] != Signature[i])
                throw new Exception("Invalid " + fileName);
        return BlockDeserializer.Deserialize<CoveragePayload>(bytes, Signature.Length, BlockSerializer.SerializeOptions.None).Coverage;
    }
}
