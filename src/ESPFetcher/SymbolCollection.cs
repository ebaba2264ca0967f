/*
 * Builds, stores and reloads a set of per-unit debug symbol files, together with a shared file
 * table and an optional merged type table. SymbolCollectionBuilder walks the units of an
 * ElfContext and creates one DebugSymbolFile per unit. When both type tables exist, it merges
 * types into a CompletedTypeTable and points every file at it. Save and Load handle the version,
 * file table, global types and files in that order. FindFileIndex builds a normalized-name lookup
 * on its first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class SymbolCollection
{
    public readonly DebugSymbolFile[] Symbols;
    public readonly FileTable Files;
    public readonly CompletedTypeTable GlobalTypes;

    private const int FormatVersion = 2;
    private Dictionary<string, int> fileIndex;

    public IEnumerable<DebugEntry> Members => Symbols.SelectMany((x) => x.Entries);

    /// <summary>
    /// Prefers the merged table. Without one, it gathers types from each file whose module is a
    /// TypeTable.
    /// </summary>
    public IEnumerable<DebugType> AllTypeDefs
    {
        get
        {
            if (GlobalTypes != null)
                return GlobalTypes.Types;
            return Symbols.Select((x) => x.Module).OfType<TypeTable>().SelectMany((x) => x.Types);
        }
    }

    /// <summary>
    /// Unnamed types are skipped. For each name the first type is kept unless it is incomplete, in
    /// which case any later type replaces it. Example: incomplete Foo then complete Foo keeps the
    /// complete one.
    /// </summary>
    public Dictionary<string, DebugType> BuildTypeMap()
    {
        var result = new Dictionary<string, DebugType>();
        foreach (var type in AllTypeDefs)
        {
            if (type.Name == null)
                continue;
            DebugType existing;
            if (!result.TryGetValue(type.Name, out existing) || existing.IsIncomplete)
                result[type.Name] = type;
        }
        return result;
    }

    private SymbolCollection(DebugSymbolFile[] symbols, FileTable files, CompletedTypeTable globalTypes)
    {
        Symbols = symbols;
        Files = files;
        GlobalTypes = globalTypes;
    }

    /// <summary>
    /// The write order must match Load exactly.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
        if (GlobalTypes == null)
            throw new Exception("Cannot serialize a symbol collection without a global type dictionary");
        writer.Write(FormatVersion);
        Files.WriteTo(writer);
        GlobalTypes.Write(writer);
        writer.Write(Symbols.Length);
        foreach (var file in Symbols)
            file.Serialize(writer);
    }

    public static SymbolCollection Load(BinaryReader reader)
    {
        // The version is read first, and any other value stops the load before the tables are
        // touched.
        if (reader.ReadInt32() != FormatVersion)
            throw new Exception("Mismatching format version");
        var files = FileTable.Read(reader);
        var types = CompletedTypeTable.Read(reader);
        var symbols = new DebugSymbolFile[reader.ReadInt32()];
        for (int i = 0; i < symbols.Length; i++)
            symbols[i] = DebugSymbolFile.Read(reader, files, types);
        return new SymbolCollection(symbols, files, types);
    }

    /// <summary>
    /// Paths not starting with '/' are lowercased, and backslashes become '/' before dot segments
    /// are collapsed. Example: "C:\\Src\\A.c" becomes "c:/src/a.c", while "/Usr/A.c" keeps its
    /// case.
    /// </summary>
    private static string NormalizeFileName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return fileName;
        if (fileName[0] != '/')
            fileName = fileName.ToLower();
        if (fileName.IndexOf('\\') != -1)
            fileName = fileName.Replace('\\', '/');
        return PathHelper.CollapseDotSegments(fileName);
    }

    /// <summary>
    /// The lookup is built once and cached, so later changes to Files are not seen. If two ids
    /// normalize to the same name, the later id wins. Empty or unknown names give -1.
    /// </summary>
    public int FindFileIndex(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return -1;
        if (fileIndex == null)
        {
            var index = new Dictionary<string, int>();
            for (int i = 0; i < Files.EntryCount; i++)
            {
                string name = NormalizeFileName(Files.GetFileNameById(i));
                if (!string.IsNullOrEmpty(name))
                    index[name] = i;
            }
            fileIndex = index;
        }
        int result;
        if (!fileIndex.TryGetValue(NormalizeFileName(fileName), out result))
            result = -1;
        return result;
    }

    /// <summary>
    /// Build can run only once, because ProcessUnits throws on a second call.
    /// </summary>
    public class SymbolCollectionBuilder : IDisposable
    {
        internal CompletedTypeTable.TypeTableBuilder typeMerger;
        public readonly FileAccess2 Options;
        public readonly IRetryPolicy Progress;
        public readonly ElfContext Source;
        public readonly TypeTable TypeTable;
        private bool processed;
        internal readonly FileTable fileTable = new FileTable();

        public SymbolCollectionBuilder(ElfContext source, FileAccess2 options, IRetryPolicy progress = null)
        {
            Source = source;
            Options = options;
            Progress = progress;
            // TypeTable exists only with the Execute option and typeMerger only with Delete. Type
            // merging in Build needs both.
            if (HasOption(FileAccess2.Execute))
                TypeTable = new TypeTable();
            if (HasOption(FileAccess2.Delete))
                typeMerger = new CompletedTypeTable.TypeTableBuilder();
        }

        private DebugSymbolFile[] ProcessUnits()
        {
            if (processed)
                throw new Exception("Symbol list has already been processed");
            processed = true;
            var result = new List<DebugSymbolFile>();
            UnitHeader[] units = Source.GetUnits();
            for (int i = 0; i < units.Length; i++)
            {
                var unit = units[i];
                DebugSymbolFile file;
                var timer = new ElapsedTimer();
                try
                {
                    bool abort = false;
                    // With no Progress, observer is null and abort stays false. Setting abort
                    // stops the remaining units while keeping the files already made.
                    using (var observer = Progress?.BeginUnit(unit, i, units.Length, ref abort))
                    {
                        if (abort)
                            break;
                        // result.Count is the position among successful files, so skipped units
                        // leave no gaps.
                        file = DebugSymbolFile.Create(this, unit, observer, result.Count);
                        Progress?.Log($"Processed {file.FileName}: {file.EntryCount} symbols in {timer.ElapsedMilliseconds:f0} msec");
                    }
                }
                catch (Exception ex)
                {
                    // A failed unit is skipped if the policy allows it or the Admin option is set.
                    // Otherwise the exception is rethrown.
                    if ((Progress?.SkipFailedUnit(unit, ex) ?? false) || HasOption(FileAccess2.Admin))
                        continue;
                    throw;
                }
                result.Add(file);
            }
            return result.ToArray();
        }

        public bool HasOption(FileAccess2 option) => (Options & option) != 0;

        public void Dispose()
        {
        }

        public SymbolCollection Build()
        {
            var files = ProcessUnits();
            CompletedTypeTable types;
            if (typeMerger != null && TypeTable != null)
            {
                // Remapping runs only after all types are resolved into the merger, and only when
                // both tables exist.
                TypeTable.ResolveAll(typeMerger);
                foreach (var file in files)
                    TypeTable.RemapAndClear(file, false);
                TypeTable.RemapAndClear(null, true);
            }
            // Without a merger, types is null: the files keep their own modules, and Save on the
            // result throws.
            types = typeMerger?.ToTypeTable();
            if (types != null)
            {
                Progress?.Log("Merging type definitions...");
                foreach (var file in files)
                    file.SetModule(types);
            }
            fileTable.ReleaseLookups();
            return new SymbolCollection(files, fileTable, types);
        }
    }
}
