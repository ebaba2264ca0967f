/*
 * Turns debug-index symbol chunks into per-partition size reports grouped by source file. Build
 * sorts the chunks with SymbolOrderComparer and maps each address to a partition with
 * SectionLocator. It then adds the chunk to that partition's ReportBuilder, which keeps one
 * ModuleGroup per file name. Each builder produces a SizeReport, and all reports are stored in one
 * shared SizeReportSet keyed by binary name. The loop variable prev carries the last recorded
 * entry between chunks so that an overlapping earlier symbol can be trimmed. Merge later combines
 * another report's groups into this one by display path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class SizeReport
{
    /// <summary>
    /// Builders are indexed like apps, and FindSection returns an index into the same array, so
    /// builders[sectionIndex] is always the builder for the partition that holds the chunk.
    /// </summary>
    public static SizeReportSet Build(DwarfIndexCache symtab, DecodingHelpers.ModulePartition[] apps)
    {
        var locator = new SectionLocator(apps);
        var builders = new ReportBuilder[apps.Length];
        for (int i = 0; i < apps.Length; i++)
            builders[i] = new ReportBuilder(apps[i]);

        // Last entry recorded in the current partition, or null after a partition change.
        SizeReport.SymbolEntry prev = null;
        // Sorting by address first lets each chunk be compared only with the one before it. The
        // sort is materialized before the loop starts.
        foreach (var chunk in symtab.entries.OrderBy((x) => x, new SymbolOrderComparer()).ToArray())
        {
            // Zero-size chunks take no bytes, and they would otherwise become prev.
            if (chunk.Size == 0)
                continue;
            int sectionIndex = locator.FindSection(chunk.Address);
            // Chunks outside every partition are dropped.
            if (sectionIndex == -1)
                continue;
            // Resetting prev on a partition change keeps trimming from ever crossing partitions.
            if (prev != null && locator.FindSection(prev.Address) != sectionIndex)
                prev = null;
            // Only the first chunk at each address is recorded, and later ones at the same address
            // are skipped. When prev is null, prev?.Address is null, so the test passes.
            if (prev?.Address != chunk.Address)
            {
                // If prev runs past the start of this chunk, it is cut to end where this one
                // begins. Example: prev at 0x100 with size 0x20 and chunk at 0x110 gives a new
                // size of 0x10, and the group total drops by 0x10.
                if (prev != null && prev.Address <= chunk.Address && prev.Address + prev.Size > chunk.Address)
                    prev.Resize(chunk.Address - prev.Address);

                var location = chunk.Location;
                // The dictionary key maps a null file to "", but GroupName keeps the null.
                var group = builders[sectionIndex].groups.GetOrInsert(location.File ?? "", (x) => new SizeReport.ModuleGroup { GroupName = location.File });
                var entry = new SizeReport.SymbolEntry(group, chunk, location);
                group.Symbols.Add(prev = entry);
                // The full chunk size is added here. A later Resize from the next chunk may lower
                // it.
                group.TotalSize = group.TotalSize + chunk.Size;
            }
        }

        var reportSet = new SizeReportSet();
        foreach (var builder in builders)
        {
            var result = builder.CreateReport(reportSet);
            reportSet.Reports[result.Binary.Name] = result; //We use 'overriding' to gracefully handle modules with equal names
        }

        return reportSet;
    }

    public readonly DecodingHelpers.ModulePartition Binary;

    public List<SizeReport.ModuleGroup> Groups;

    public IEnumerable<SizeReport.SymbolEntry> Entries => Groups.SelectMany((x) => x.Symbols);

    /// <summary>
    /// Number of out of bytes annotated with high-level data (types or variables)
    /// </summary>
    public ulong AnnotatedBytes;

    public readonly SizeReportSet Root;

    /// <summary>
    /// The percentage is integer division done after multiplying. Example: 750 of 1000 bytes gives
    /// 75%.
    /// </summary>
    public override string ToString() => $"{Binary.Name} - {AnnotatedBytes} out of {Binary.Size} bytes annotated ({AnnotatedBytes * 100 / (ulong)Binary.Size}%)";

    private SizeReport parent;

    public SizeReport Parent { get => parent; private set => parent = value; }

    /// <summary>
    /// Groups are copied into a new list, and each group gets a back-pointer to this report so that
    /// SymbolEntry.Report can reach Root.
    /// </summary>
    public SizeReport(SizeReportSet root, IEnumerable<SizeReport.ModuleGroup> groups, DecodingHelpers.ModulePartition binary)
    {
        this.Binary = binary;
        this.Root = root;
        this.Groups = groups.ToList();
        foreach (var i in this.Groups)
        {
            i.Report = this;
        }
    }

    /// <summary>
    /// Other's groups are keyed by display path, ignoring case, with null mapped to "". Each own
    /// group with a match absorbs that group's unfolded symbols, and the match is removed from the
    /// map. The remaining unmatched groups are appended.
    /// </summary>
    public void Merge(SizeReport other)
    {
        Parent = other;
        var byName = other.Groups.ToOverridingDictionary((x) => NormalizedPath.ToDisplayString(x.GroupName) ?? "", StringComparer.InvariantCultureIgnoreCase);
        foreach (var group in Groups)
        {
            SizeReport.ModuleGroup target;
            if (byName.TryGetValue(NormalizedPath.ToDisplayString(group.GroupName) ?? "", out target))
            {
                group.Absorb(target);
                byName.Remove(NormalizedPath.ToDisplayString(group.GroupName) ?? "");
            }
        }
        // Groups from other with a null or empty name are not carried over.
        Groups.AddRange(byName.Values.Where((x) => !string.IsNullOrEmpty(x.GroupName)));
    }

    /// <summary>
    /// One recorded symbol chunk: its address range, flags, and the group it was added to.
    /// </summary>
    public class SymbolEntry
    {
        public string SymbolName;
        public ulong Address;
        public ulong Size;

        public bool IsOptimized;

        public bool HasDebugInfo;

        /// <summary>
        /// File name, in case the data is known to be file-specific (e.g. from debug info)
        /// </summary>
        public string SourceFile;

        public string LinkedName;

        public readonly SizeReport.ModuleGroup Group;

        private SizeReport.SymbolEntry foldedInto;

        private bool isFolded;

        public SizeReport.SymbolEntry FoldedInto { get => foldedInto; private set => foldedInto = value; }

        internal bool IsFolded { get => isFolded; private set => isFolded = value; }

        public int ModuleIndex = -1;

        /// <summary>
        /// Flags come from sym.Raw when it has a name, otherwise from the symbol record when that
        /// has a name. If neither has a name, both flags stay false. ModuleIndex is copied from
        /// location.Line.
        /// </summary>
        public SymbolEntry(SizeReport.ModuleGroup group, DwarfIndexCache.IndexEntry sym, SourceLocation location)
        {
            Group = group;
            SymbolName = sym.Name;
            Address = sym.Address;
            Size = sym.Size;
            var record = sym.Symbol.Data;
            var spec = sym.Raw;
            var name = spec.Name;
            ModuleIndex = location.Line;
            if (name != null)
            {
                IsOptimized = spec.Kind == ElementKind.Number || spec.Kind == ElementKind.Null;
                HasDebugInfo = spec.Binding == ErrorCode.None;
            }
            else if (record.Name != null)
            {
                IsOptimized = record.IsFunction;
                HasDebugInfo = true;
            }
            SourceFile = sym.Symbol.Container?.FileName;
            LinkedName = sym.Symbol.Data.DisplayName;
        }
        public override string ToString() => $"{SymbolName} : 0x{Address:x} ({Size} bytes)";

        /// <summary>
        /// Folded entries are skipped when ModuleGroup.Absorb copies symbols.
        /// </summary>
        public void FoldInto(SizeReport.SymbolEntry newParent)
        {
            FoldedInto = newParent;
            IsFolded = true;
        }

        public SizeReportSet Report => this.Group?.Report?.Root;


        /// <summary>
        /// Example: LinkedName "foo" and SourceFile "Src\\A.c" give "foo|src/a.c". Without a source
        /// file or debug info, FullName is just SymbolName.
        /// </summary>
        public string FullName => SourceFile != null && HasDebugInfo ? (LinkedName ?? SymbolName) + "|" + SourceFile.ToLower().Replace('\\', '/') : SymbolName;


        /// <summary>
        /// In some cases the underlying symtab chunk can be adjusted due to fields overlapping the chunk structure
        /// </summary>
        public void Resize(ulong newSize)
        {
            // The old size is subtracted before the new one is added, so TotalSize, which already
            // includes Size, cannot wrap below zero.
            Group.TotalSize -= Size;
            Group.TotalSize += newSize;
            Size = newSize;
        }
    }


    public class ModuleGroup
    {
        public string GroupName;
        /// <summary>
        /// Size in bytes
        /// </summary>
        public ulong TotalSize;

        public SizeReport Report;

        private SizeReport.ModuleGroup parent;
        /// <summary>
        /// If non-null, defines a coarser-level display group for this sub-item.
        /// </summary>
        public SizeReport.ModuleGroup Parent { get => parent; private set => parent = value; }

        public override string ToString() => $"{GroupName} : {TotalSize}";

        /// <summary>
        /// Parent becomes the other report's group, and its unfolded symbols are appended.
        /// TotalSize is left unchanged.
        /// </summary>
        internal void Absorb(SizeReport.ModuleGroup target)
        {
            Parent = target;
            Symbols.AddRange(target.Symbols.Where((x) => !x.IsFolded));
        }

        /// <summary>
        /// Initialized inline so that groups created in Build can take symbols at once.
        /// </summary>
        public List<SizeReport.SymbolEntry> Symbols = new List<SizeReport.SymbolEntry>();
    }

    /// <summary>
    /// Maps an address to the index of the first partition, in array order, that contains it.
    /// </summary>
    class SectionLocator
    {
        private readonly DecodingHelpers.ModulePartition[] partitions;
        private int lastIndex = -1;

        public SectionLocator(DecodingHelpers.ModulePartition[] partitions)
        {
            this.partitions = partitions;
        }

        /// <summary>
        /// Default implementation that iterates over all subs.
        /// </summary>
        public int FindSection(ulong address)
        {
            // Sorted addresses mostly fall in the same partition as the previous one, so the
            // cached hit is checked first. The address is truncated to 32 bits for Contains.
            if (lastIndex != -1 && partitions[lastIndex].Contains((uint)address))
                return lastIndex;

            int index = 0;
            while (index < partitions.Length)
            {
                if (partitions[index].Contains((uint)address))
                    return lastIndex = index;
                index++;
            }

            return -1;
        }
    }

    class ReportBuilder
    {
        private DecodingHelpers.ModulePartition partition;
        /// <summary>
        /// Filled directly by SizeReport.Build and keyed by file name, with "" for none.
        /// </summary>
        public Dictionary<string, SizeReport.ModuleGroup> groups = new Dictionary<string, SizeReport.ModuleGroup>();

        public ReportBuilder(DecodingHelpers.ModulePartition partition)
        {
            this.partition = partition;
        }

        public void Record(ulong address, uint size, object tag)
        { }
        public SizeReport CreateReport(SizeReportSet root)
        {
            // AnnotatedBytes is the sum of the group totals, after any trimming done by Resize.
            ulong annotatedBytes = 0;

            foreach (var item in groups.Values)
            {
                annotatedBytes += item.TotalSize;
            }
            return new SizeReport(root, groups.Values, this.partition) { AnnotatedBytes = annotatedBytes, };
        }

    }

    /// <summary>
    /// Orders chunks by address. Ties are broken by IsMerged, then HasSourceLocation, then size,
    /// with the size arguments swapped so that this last key runs in reverse.
    /// </summary>
    class SymbolOrderComparer : IComparer<DwarfIndexCache.IndexEntry>
    {
        public int Compare(DwarfIndexCache.IndexEntry x, DwarfIndexCache.IndexEntry y)
        {
            int result;
            if (SequenceHelpers.TryCompare(x.Address, y.Address, out result))
                return result;
            var left = x.Symbol.Data;
            var right = y.Symbol.Data;
            if (SequenceHelpers.TryCompare(!left.IsMerged, !right.IsMerged, out result))
                return result;
            if (SequenceHelpers.TryCompare(left.HasSourceLocation, right.HasSourceLocation, out result))
                return result;
            SequenceHelpers.TryCompare(y.Size, x.Size, out result);
            return result;
        }
    }
}
