/*
 * Keeps a symbol index of documents on disk as a chain of numbered volumes, where each volume's
 * file and symbol tables build on the previous one, plus an in-memory registry of changed files
 * that are not yet written to any volume. OpenQuery creates a SymbolQuery, which holds a snapshot
 * and is the only active query until it is disposed; its GetCatalog loads the volumes, checks each
 * stored file's timestamp and updates one shared ReferenceTable that counts, per symbol id, the
 * valid files and descendant symbols using it. The lookup methods combine volume data, filtered by
 * that table and by per-volume file validity, with the watch registry. A QueryCursor sends changed
 * files either into the registry or, once enough indexable files are pending, into a VolumeWriter
 * that also absorbs the trailing volumes chosen by FindMergeStart and the pending watches. Reload
 * then writes that volume, drops the merged ones, rebuilds the reference counts and adopts the
 * query's snapshot as the current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Collections;
using MeldeTia.Tools;
using ZalmeZa.Documents;

/// <summary>
/// Volumes are kept oldest first; volume i is read from and written to buffer slot i, and each one
/// is opened with the one before it as its base.
/// </summary>
public class SymbolCache : NodeBoundObject {
    /// <summary>
    /// The single open query; set in the SymbolQuery constructor and cleared in its Dispose, both
    /// under syncRoot.
    /// </summary>
    private SymbolQuery activeQuery;
    /// <summary>
    /// Null until the first PrepareVolumes call loads it; FindMergeStart, Reload and the lookups
    /// all index into this list by slot number.
    /// </summary>
    private List<CacheVolume> volumes;
    private readonly IBufferWriter bufferWriter;
    private readonly IFileTimestamps timestamps;
    /// <summary>
    /// Null when SystematicNode is null; every new SymbolQuery starts it if present.
    /// </summary>
    private readonly IStartable worker;
    private const int FormatVersion = 1;
    /// <summary>
    /// Snapshot adopted by the last Reload; a query begins reading changes from it, and when
    /// replaced it moves to retiredSnapshots to be disposed by the next OpenQuery.
    /// </summary>
    private IChangeSnapshot currentSnapshot;
    /// <summary>
    /// Write-only; sets the number of indexable watched files at which QueryCursor.Open stops
    /// adding to the registry and starts building a new volume.
    /// </summary>
    public int OpenQueryThreshold {
        set {
            settings.PendingFileLimit = value;
        }
    }
    /// <summary>
    /// DateTime.MinValue maps to 0, and 0 is what every caller treats as "no timestamp stored", so
    /// a file with that time never counts as up to date; other values become Unix seconds.
    /// </summary>
    internal static int ToCacheTimestamp(DateTime value) {
        if (value == DateTime.MinValue) {
            return 0;
        }
        return DateTimeExtensions.ToUnixSeconds(value);
    }
    /// <summary>
    /// Disposes the volumes with their streams, then snapshots retired by earlier reloads, then the
    /// current snapshot.
    /// </summary>
    public override void Dispose() {
        base.Dispose();
        ActionDisposable.DisposeEnumerable(ref volumes);
        ActionDisposable.DisposeEnumerable(ref retiredSnapshots);
        ActionDisposable.Dispose(ref currentSnapshot);
    }
    private readonly WatchRegistry watches = new WatchRegistry();
    /// <summary>
    /// Guards only activeQuery; retiredSnapshots is locked on itself.
    /// </summary>
    private object syncRoot = new object();
    /// <summary>
    /// One table shared by every loaded volume; its counts are built volume by volume in slot
    /// order, so it must be reset whenever volumes are removed.
    /// </summary>
    private ReferenceTable references = new ReferenceTable();
    /// <summary>
    /// PendingFileLimit is the watch threshold, RewritePercent drives FindMergeStart, and the
    /// settings object also supplies MaxMergedFiles for the merge size checks.
    /// </summary>
    private CacheSettings settings = new CacheSettings() {
        PendingFileLimit = 10,
        MergePercent = 50,
        RewritePercent = 30
    };
    /// <summary>
    /// Snapshots replaced by Reload; locked on itself and emptied by OpenQuery.
    /// </summary>
    private List<IChangeSnapshot> retiredSnapshots = new List<IChangeSnapshot>();
    public SymbolCache(IDocumentManager manager, IFileTimestamps timestamps, IBufferWriter bufferWriter) : base(manager)
    {
        this.bufferWriter = bufferWriter;
        this.timestamps = timestamps;
        worker = SystematicNode?.Data.CreateStarter();
    }
    /// <summary>
    /// Writes a dump of a volume file and of any directly following numbered files beside each of
    /// them.
    /// </summary>
    public static void OpenSymbolFile(string fileName) {
        DumpVolume(fileName, null);
    }
    /// <summary>
    /// Recursion keeps each volume open while the next one is read, because a volume's tables are
    /// loaded on top of the previous volume's. Example: for "x.004" the extension parses as 4, so
    /// "x.005" is dumped next if it exists; a non-numeric extension ends the chain. No reference
    /// table is passed, as the constructor only stores it.
    /// </summary>
    private static void DumpVolume(string fileName, CacheVolume previous) {
        using (FileStream rawStream = new FileStream(fileName, FileMode.Open))
        using (VolumeDump dumpTracer = new VolumeDump(rawStream, fileName + ".dmp")) {
            using (CacheVolume volume = new CacheVolume(previous, rawStream, null, dumpTracer)) {
                int next;
                if (int.TryParse(Path.GetExtension(fileName).TrimStart('.'), out next)) {
                    string nextVolumePath = Path.ChangeExtension(fileName, string.Format("{0:d3}", next + 1));
                    if (File.Exists(nextVolumePath)) {
                        DumpVolume(nextVolumePath, volume);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Returns the slot from which existing volumes are rewritten into the new volume; Count means
    /// none are merged and the new volume is appended. The first loop stops at the first volume
    /// whose valid files are at most RewritePercent of its total, or whose total is below the limit
    /// MaxMergedFiles gives for the volume before it. Example: with RewritePercent 30, a volume of
    /// 100 files with 25 valid gives 25 &lt;= 30, so it is chosen.
    /// </summary>
    private int FindMergeStart() {
        if (DataExtensions.IsNullOrEmpty(volumes)) {
            return 0;
        }
        int start = -1;
        int sizeLimit = -1;
        for (int i = 0; i < volumes.Count; i++) {
            FileValidationSummary stats = volumes[i].Stats;
            if (stats.ValidFiles <= (long)stats.TotalFiles * (long)settings.RewritePercent / 100L) {
                start = i;
                break;
            }
            if (sizeLimit >= 0 && stats.TotalFiles < sizeLimit) {
                start = i;
                break;
            }
            sizeLimit = settings.MaxMergedFiles(stats.TotalFiles);
        }
        // Moves the start backwards while the valid files from the start to the end exceed what
        // MaxMergedFiles allows for the preceding volume's size, absorbing that volume each time;
        // a start of 0 has nothing before it to check.
        if (start > 0) {
            int mergedFiles = 0;
            for (int i = volumes.Count - 1; i >= start; i--) {
                FileValidationSummary stats = volumes[i].Stats;
                mergedFiles += stats.ValidFiles;
            }
            for (; start > 0; start--) {
                FileValidationSummary stats = volumes[start - 1].Stats;
                if (mergedFiles <= settings.MaxMergedFiles(stats.TotalFiles)) {
                    break;
                }
                mergedFiles += stats.ValidFiles;
            }
        }
        // No volume triggered a merge, so the new volume goes after all existing ones.
        if (start < 0) {
            start = volumes.Count;
        }
        return start;
    }
    /// <summary>
    /// Returns one summary per loaded volume in slot order, followed by one for the watch registry
    /// when it has entries or nodes.
    /// </summary>
    private FileValidationSummary[] GetStatistics(SymbolQuery query) {
        List<FileValidationSummary> result = new List<FileValidationSummary>();
        foreach (CacheVolume volume in DataExtensions.EnsureNotNull(volumes)) {
            result.Add(volume.Stats);
        }
        if (watches.HasEntries) {
            result.Add(watches.CreateSummary());
        }
        return result.ToArray();
    }
    /// <summary>
    /// The language name is resolved in the newest volume's symbol table, which also holds every
    /// earlier volume's ids; an id of 0 or less skips the volume search. Records are keyed by
    /// indexable name, so a symbol found in several volumes merges into one record.
    /// </summary>
    private IDocumentGroup[] SearchDocuments(SymbolQuery query, string language, int maxCount) {
        Dictionary<string, HitCollector> records = new Dictionary<string, HitCollector>();
        if (volumes.Count > 0) {
            int languageId = volumes.Last().SymbolTable.LookupName(language, Direction.Backward, false);
            if (languageId > 0) {
                foreach (CacheVolume volume in volumes) {
                    // After each volume adds its candidate symbols, every record gathered so far
                    // takes its valid file ids from that same volume, so symbols found in a later
                    // volume still get files from that volume onwards.
                    volume.CollectLanguage(languageId, records, maxCount);
                    foreach (HitCollector record in records.Values) {
                        record?.CollectFromVolume(volume);
                    }
                }
            }
            // File ids collected from all volumes are turned into paths through the newest file
            // table, which covers ids of all earlier volumes.
            SymbolIndex fileTable = volumes.Last().FileTable;
            foreach (HitCollector record in records.Values) {
                record.ResolveDocuments(fileTable);
            }
        }
        watches.CollectByLanguage(language, records, true);
        return records.Values.ToArray();
    }
    /// <summary>
    /// A parent that is not a SymbolHit gives id 0, which lists the top-level symbols; a parent
    /// from the registry has id -1, so only the registry is searched for it.
    /// </summary>
    private IHasPosition[] FindChildren(SymbolQuery query, IHasPosition parent, int maxCount) {
        Dictionary<string, HitCollector> records = new Dictionary<string, HitCollector>();
        int parentId = 0;
        SymbolHit parentHit = parent as SymbolHit;
        if (parentHit != null) {
            parentId = parentHit.symbolId;
        }
        if (volumes.Count > 0 && parentId >= 0) {
            foreach (CacheVolume volume in volumes) {
                volume.CollectPath(parentId, records, maxCount);
            }
            // A record is flagged as having children if any volume's child mask has its symbol id.
            foreach (HitCollector record in records.Values) {
                foreach (CacheVolume volume in volumes) {
                    if (volume.HasChildren(record.symbolId)) {
                        record.MarkHasChildren();
                        break;
                    }
                }
            }
        }
        // The registry looks the parent up by its indexable name, or uses its root when there is
        // no SymbolHit parent.
        watches.CollectByFileRecord(parentHit != null ? parentHit.Position.GetIndexableName(AccessFlags.ReadWrite) : null, records, maxCount);
        return records.Values.ToArray();
    }
    /// <summary>
    /// Scans every slot of the reference table, so only symbols still used by a valid file or a
    /// referenced descendant can match; the match is a case-insensitive substring test on the short
    /// name. A negative maxCount means no limit, and a later hit with the same indexable name
    /// replaces the earlier one.
    /// </summary>
    private IHasPosition[] FindByName(SymbolQuery query, string name, int maxCount) {
        Dictionary<string, SymbolHit> records = new Dictionary<string, SymbolHit>();
        if (volumes.Count > 0) {
            SymbolIndex symbolTable = volumes.Last().SymbolTable;
            for (int id = 1; id < references.SlotCount; id++) {
                // IsReady turns true after Close, and the scan then ends with
                // OperationCanceledException.
                if (query.IsReady) {
                    throw new OperationCanceledException();
                }
                if (references.IsReferenced(id)) {
                    FileKey key = symbolTable.GetValue(id, Direction.Backward);
                    if (key.ShortName?.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) {
                        SymbolHit hit = new SymbolHit(key, id);
                        foreach (CacheVolume volume in volumes) {
                            if (volume.HasChildren(hit.symbolId)) {
                                hit.MarkHasChildren();
                                break;
                            }
                        }
                        records[key.GetIndexableName(AccessFlags.ReadWrite)] = hit;
                        if (maxCount >= 0 && records.Count >= maxCount) {
                            break;
                        }
                    }
                }
            }
        }
        watches.CollectByName(name, records, maxCount);
        return records.Values.ToArray();
    }
    /// <summary>
    /// The symbol id is taken from the first volume that contains the key and reused for every
    /// later volume, since the tables are chained; volumes before that one are not searched.
    /// Returns null when neither the volumes nor the registry know the key.
    /// </summary>
    private DocumentPath[] FindDocuments(SymbolQuery query, FileKey key) {
        HitCollector record = null;
        if (volumes?.Count > 0) {
            foreach (CacheVolume volume in volumes) {
                if (record == null) {
                    int id = HashTableExtensions.Lookup<FileKey>(volume.SymbolTable, key, Direction.Forward, false);
                    if (id >= 0) {
                        record = new HitCollector(key, id);
                    }
                }
                record?.CollectFromVolume(volume);
            }
            record?.ResolveDocuments(volumes.Last().FileTable);
        }
        // The registry may create the collector, with id -1, when only watched files mention the
        // key.
        watches.AddPendingDocuments(key, ref record);
        return record?.Paths;
    }
    /// <summary>
    /// The first call loads volumes from slot 0 until one is missing or fails, at most 255. Each
    /// volume then computes its validity (on first use, or when changedFiles is null) or only
    /// rechecks the changed files; finally registry entries for changed files with a new timestamp
    /// are dropped.
    /// </summary>
    private void PrepareVolumes(SymbolQuery query, DocumentInfo[] changedFiles) {
        if (volumes == null) {
            volumes = new List<CacheVolume>();
            while (volumes.Count < 255) {
                if (!LoadNextVolume()) {
                    break;
                }
            }
        }
        foreach (CacheVolume volume in volumes) {
            volume.ApplyQuery(query, timestamps, references, changedFiles);
        }
        watches.ReleaseStale(changedFiles);
    }
    /// <summary>
    /// The slot number is the current count, so volumes load in slot order. A null stream means no
    /// volume exists there and stops loading.
    /// </summary>
    private bool LoadNextVolume() {
        int volumeNumber = volumes.Count;
        Stream stream = null;
        try {
            stream = bufferWriter.OpenStream(volumeNumber, Confirm.No);
            if (stream == null) {
                return false;
            }
            // The volume now owns the stream; clearing the local keeps the finally block from
            // disposing it.
            volumes.Add(new CacheVolume(volumes.LastOrDefault(), stream, references, null));
            stream = null;
            return true;
        } catch (Exception ex) {
            ActionDisposable.Dispose(ref stream);
            try {
                bufferWriter.Reserve(volumeNumber);
            } catch {
            }
            CommandExtensions.ReportException(this, ex, "failed to load volume #" + volumeNumber.ToString());
            return false;
        } finally {
            ActionDisposable.Dispose(ref stream);
        }
    }
    /// <summary>
    /// Retired snapshots are copied and cleared under the lock but disposed outside it. The new
    /// SymbolQuery throws if another query is still active.
    /// </summary>
    public ISessionHost OpenQuery(IChangeSnapshot snapshot, string filter = null) {
        IChangeSnapshot[] retired;
        lock (retiredSnapshots) {
            retired = retiredSnapshots.ToArray();
            retiredSnapshots.Clear();
        }
        ActionDisposable.DisposeEnumerable(ref retired);
        return new SymbolQuery(this, snapshot, filter);
    }
    /// <summary>
    /// WriteVolume writes zeros here first and the real signature only after everything else, so a
    /// volume whose write did not complete fails the signature check when loaded.
    /// </summary>
    private static readonly byte[] Signature = System.Text.Encoding.UTF8.GetBytes("FASTSYMBOLINDEX");
    /// <summary>
    /// In-memory index of changed files not yet written to a volume: entries holds one WatchEntry
    /// per document path, and nodes holds one PathNode per reported symbol key, arranged as a tree
    /// where a key with N names has the key with N-1 names as parent and 0 names means the root. A
    /// node lives while some entry is subscribed to it or it has children.
    /// </summary>
    private class WatchRegistry {
        /// <summary>
        /// Number of entries whose IsIndexable is true; compared with PendingFileLimit.
        /// </summary>
        private int indexableCount;
        public bool HasEntries {
            get {
                return entries.Count > 0 || nodes.Count > 0;
            }
        }
        /// <summary>
        /// Creates any missing ancestors recursively. Example: a new key with 3 names creates nodes
        /// for its 2-name and 1-name prefixes if absent, the last one attached to root.
        /// </summary>
        private PathNode GetNode(FileKey key) {
            string name = key.GetIndexableName(AccessFlags.ReadWrite);
            PathNode node;
            if (!nodes.TryGetValue(name, out node)) {
                FileKey parentKey = key;
                parentKey.NamesUsed--;
                PathNode parent = null;
                if (parentKey.NamesUsed == 0) {
                    parent = root;
                } else {
                    parent = GetNode(parentKey);
                }
                nodes[name] = node = new PathNode(key, name, parent);
            }
            return node;
        }
        /// <summary>
        /// A new entry starts with a MinValue timestamp, so its first session always proceeds
        /// unless the file also has that time. indexableCount follows every change of the flag.
        /// </summary>
        public IWatchSession BeginWatch(DocumentInfo file, bool indexable) {
            WatchEntry entry;
            if (!entries.TryGetValue(file.Path, out entry)) {
                entries[file.Path] = entry = new WatchEntry(file.Path);
            }
            if (indexable != entry.IsIndexable) {
                entry.IsIndexable = indexable;
                if (indexable) {
                    indexableCount++;
                } else {
                    indexableCount--;
                }
            }
            // Returns null when the stored timestamp already equals the file's.
            return entry.Begin(this, file);
        }
        public bool IsUpToDate(DocumentInfo file) {
            WatchEntry entry;
            return entries.TryGetValue(file.Path, out entry) && entry.Entry.LastChanged == file.LastChanged;
        }
        /// <summary>
        /// Only starts a session for paths already in the registry; returns false otherwise so the
        /// caller can check the volumes first.
        /// </summary>
        public bool TryBeginWatch(DocumentInfo file, bool indexable, out IWatchSession session) {
            if (entries.ContainsKey(file.Path)) {
                session = BeginWatch(file, indexable);
                return true;
            }
            session = null;
            return false;
        }
        public bool ExceedsThreshold(CacheSettings settings) {
            return indexableCount >= settings.PendingFileLimit;
        }
        /// <summary>
        /// Moves every indexable entry out of the registry and writes it into the volume writer
        /// under its stored timestamp; End reports each subscribed key with its flags, unsubscribes
        /// them and lowers indexableCount. Iterating a copy allows removal during the loop.
        /// </summary>
        public void CommitPending(VolumeWriter writer) {
            List<WatchEntry> pending = new List<WatchEntry>();
            FileKey key;
            foreach (KeyValuePair<DocumentPath, WatchEntry> pair in entries.ToArray()) {
                if (pair.Value.IsIndexable) {
                    pending.Add(pair.Value);
                    entries.Remove(pair.Key);
                }
            }
            key = default(FileKey);
            foreach (WatchEntry entry in pending) {
                if (FileKey.FromDocumentPath(entry.Path, ref key)) {
                    using (IWatchSession session = writer.BeginFileWrite(key, ToCacheTimestamp(entry.Entry.LastChanged), -1)) {
                        entry.End(this, session);
                        session.Finish();
                    }
                }
            }
        }
        /// <summary>
        /// Drops entries whose timestamp differs from the changed file, releasing their nodes
        /// without writing anything; a null array changes nothing.
        /// </summary>
        public void ReleaseStale(DocumentInfo[] files) {
            if (files == null) {
                return;
            }
            foreach (DocumentInfo file in files) {
                WatchEntry entry;
                if (entries.TryGetValue(file.Path, out entry) && entry.Entry.LastChanged != file.LastChanged) {
                    entry.End(this, null);
                    entries.Remove(file.Path);
                }
            }
        }
        /// <summary>
        /// Adds every watched document subscribed to the node with exactly this key, creating a
        /// collector with id -1 when the volumes found nothing.
        /// </summary>
        public void AddPendingDocuments(FileKey key, ref HitCollector collector) {
            string name = key.GetIndexableName(AccessFlags.ReadWrite);
            PathNode node;
            if (name != null && nodes.TryGetValue(name, out node)) {
                if (collector == null) {
                    collector = new HitCollector(key, -1);
                }
                node.NotifyCollector(collector);
            }
        }
        /// <summary>
        /// Matches nodes whose short name equals the language exactly and merges them into records
        /// by indexable name.
        /// </summary>
        public void CollectByLanguage(string language, Dictionary<string, HitCollector> records, bool collectDocuments) {
            foreach (KeyValuePair<string, PathNode> pair in nodes) {
                if (pair.Value.Language == language) {
                    HitCollector record;
                    if (!records.TryGetValue(pair.Value.Name, out record)) {
                        records[pair.Value.Name] = record = new HitCollector(pair.Value.Record, -1);
                    }
                    if (collectDocuments) {
                        pair.Value.NotifyCollector(record);
                    }
                }
            }
        }
        /// <summary>
        /// Adds the children of the named node, or of root when the name is null. The size check
        /// runs after adding, so up to maxCount + 1 records can result.
        /// </summary>
        public void CollectByFileRecord(string parentName, Dictionary<string, HitCollector> records, int maxCount) {
            if (nodes.Count == 0) {
                return;
            }
            PathNode parent = null;
            if (parentName == null) {
                parent = root;
            } else {
                nodes.TryGetValue(parentName, out parent);
            }
            if (parent == null) {
                return;
            }
            foreach (PathNode child in parent.Children) {
                HitCollector record;
                if (!records.TryGetValue(child.Name, out record)) {
                    records[child.Name] = record = new HitCollector(child.Record, -1);
                }
                if (maxCount >= 0 && records.Count > maxCount) {
                    break;
                }
            }
            // Every record, including ones found in the volumes, is flagged when its registry node
            // has children.
            foreach (HitCollector record in records.Values) {
                PathNode node;
                if (nodes.TryGetValue(record.Position.GetIndexableName(AccessFlags.ReadWrite), out node) && node.HasChildren) {
                    record.MarkHasChildren();
                }
            }
        }
        /// <summary>
        /// Adds nodes whose short name contains the text, ignoring case, without replacing records
        /// already found in the volumes; then flags records whose registry node has children.
        /// </summary>
        public void CollectByName(string name, Dictionary<string, SymbolHit> records, int maxCount) {
            if (nodes.Count == 0) {
                return;
            }
            foreach (PathNode node in nodes.Values) {
                if (maxCount >= 0 && records.Count >= maxCount) {
                    break;
                }
                if (node.Language?.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 && !records.ContainsKey(node.Name)) {
                    records[node.Name] = new SymbolHit(node.Record, -1);
                }
            }
            foreach (SymbolHit hit in records.Values) {
                PathNode node;
                if (nodes.TryGetValue(hit.Position.GetIndexableName(AccessFlags.ReadWrite), out node) && node.HasChildren) {
                    hit.MarkHasChildren();
                }
            }
        }
        /// <summary>
        /// TotalFiles and ValidFiles both carry the entry count and MissingFiles the node count;
        /// Online distinguishes this summary from the Connecting summaries of volumes.
        /// </summary>
        public FileValidationSummary CreateSummary() {
            return new FileValidationSummary() {
                Details = ConnectionStatus.Online,
                TotalFiles = entries.Count,
                MissingFiles = nodes.Count,
                ValidFiles = entries.Count
            };
        }
        private Dictionary<DocumentPath, WatchEntry> entries = new Dictionary<DocumentPath, WatchEntry>();
        private Dictionary<string, PathNode> nodes = new Dictionary<string, PathNode>();
        /// <summary>
        /// Root has no name and is never added to nodes or removed.
        /// </summary>
        private PathNode root = new PathNode(default(FileKey), null, null);
        /// <summary>
        /// Link between a node and a watched file; Flags keep the OR of every flag reported for
        /// that pair.
        /// </summary>
        private class Subscription {
            public PathNode Node;
            public WatchEntry Watch;
            public ReplaceOptions Flags;
            public Subscription(PathNode node, WatchEntry watch) {
                Node = node;
                Watch = watch;
            }
            public override string ToString() {
                return string.Format("{0} => {1}", (object)Watch.Path.FileName, (object)Node);
            }
        }
        private class PathNode {
            private readonly PathNode parent;
            private HashSet<PathNode> children;
            public readonly string Name;
            public readonly FileKey Record;
            private bool removed;
            public readonly string Language;
            /// <summary>
            /// Callers use this to flag hits as having children.
            /// </summary>
            public bool HasChildren {
                get {
                    return children?.Count > 0;
                }
            }
            public IEnumerable<PathNode> Children {
                get {
                    // Returns a fresh empty set when the node never had children.
                    return children ?? new HashSet<PathNode>();
                }
            }
            public override string ToString() {
                return Name;
            }
            private Dictionary<WatchEntry, Subscription> subscriptions = new Dictionary<WatchEntry, Subscription>();
            /// <summary>
            /// Only the root has a null name; every other node adds itself to its parent's
            /// children, so the parent must exist first, which GetNode ensures.
            /// </summary>
            public PathNode(FileKey key, string name, PathNode parent) {
                this.parent = parent;
                if (name != null) {
                    if (this.parent.children == null) {
                        this.parent.children = new HashSet<PathNode>();
                    }
                    this.parent.children.Add(this);
                }
                Name = name;
                Language = key.ShortName;
                Record = key.Clone();
            }
            /// <summary>
            /// Returns the subscription only when this watch first subscribes; repeats just add
            /// flags and return null, so the entry does not record the same subscription twice.
            /// </summary>
            internal Subscription Subscribe(WatchEntry watch, ReplaceOptions flags) {
                bool existing = false;
                Subscription subscription;
                if (subscriptions.TryGetValue(watch, out subscription)) {
                    existing = true;
                } else {
                    subscription = subscriptions[watch] = new Subscription(this, watch);
                }
                subscription.Flags |= flags;
                if (!existing) {
                    return subscription;
                }
                return null;
            }
            internal void Unsubscribe(Subscription subscription, WatchRegistry registry) {
                subscriptions.Remove(subscription.Watch);
                RemoveIfUnused(registry);
            }
            /// <summary>
            /// Prunes a node once it has no subscriptions and no children, then repeats the check
            /// on its parent, stopping at root. The identity check removes the map entry only if it
            /// still points to this node.
            /// </summary>
            private void RemoveIfUnused(WatchRegistry registry) {
                if ((object)registry.root == (object)this) {
                    return;
                }
                if (subscriptions.Count != 0) {
                    return;
                }
                if (children?.Count > 0) {
                    return;
                }
                removed = true;
                PathNode node;
                if (registry.nodes.TryGetValue(Name, out node) && (object)node == (object)this) {
                    registry.nodes.Remove(Name);
                }
                parent.children.Remove(this);
                parent.RemoveIfUnused(registry);
            }
            /// <summary>
            /// Adds the path of each watched file subscribed to this node.
            /// </summary>
            public void NotifyCollector(HitCollector collector) {
                foreach (KeyValuePair<WatchEntry, Subscription> pair in subscriptions) {
                    collector.AddDocument(pair.Key.Path);
                }
            }
        }
        /// <summary>
        /// One watched document with the timestamp of its last completed report and the
        /// subscriptions created by that report.
        /// </summary>
        internal class WatchEntry {
            private DocumentInfo entry;
            private bool indexable;
            public DocumentPath Path {
                get {
                    return Entry.Path;
                }
            }
            public DocumentInfo Entry {
                get {
                    return entry;
                }
                private set {
                    entry = value;
                }
            }
            public bool IsIndexable {
                get {
                    return indexable;
                }
                internal set {
                    indexable = value;
                }
            }
            private HashSet<Subscription> subscriptions = new HashSet<Subscription>();
            public WatchEntry(bool indexable) {
                IsIndexable = indexable;
            }
            public override string ToString() {
                return Path.ToString();
            }
            public WatchEntry(DocumentPath path) {
                Entry = new DocumentInfo(path, ReadOptions.None, DateTime.MinValue);
            }
            /// <summary>
            /// Old subscriptions are released before the new report starts. The stored timestamp
            /// changes only in Finish, so a session never finished leaves the entry looking out of
            /// date and it is read again next time.
            /// </summary>
            public IWatchSession Begin(WatchRegistry registry, DocumentInfo file) {
                if (Entry.LastChanged == file.LastChanged) {
                    return null;
                }
                foreach (Subscription subscription in subscriptions) {
                    subscription.Node.Unsubscribe(subscription, registry);
                }
                subscriptions.Clear();
                return new WatchUpdate(this, registry, file);
            }
            /// <summary>
            /// With a session, each subscribed key and its flags are written into it before
            /// unsubscribing; without one the subscriptions are only released. indexableCount is
            /// lowered because callers remove the entry afterwards.
            /// </summary>
            public void End(WatchRegistry registry, IWatchSession session) {
                foreach (Subscription subscription in subscriptions) {
                    if (session != null) {
                        session.Report(subscription.Node.Record, subscription.Flags);
                    }
                    subscription.Node.Unsubscribe(subscription, registry);
                }
                subscriptions.Clear();
                if (IsIndexable) {
                    registry.indexableCount--;
                }
            }
            /// <summary>
            /// Session for one watched file: each reported key is turned into a node (creating it
            /// and its ancestors) and subscribed to this entry.
            /// </summary>
            private class WatchUpdate : IWatchSession, IDisposable {
                private WatchEntry owner;
                private readonly WatchRegistry registry;
                private readonly DocumentInfo newEntry;
                public WatchUpdate(WatchEntry owner, WatchRegistry registry, DocumentInfo newEntry) {
                    this.owner = owner;
                    this.registry = registry;
                    this.newEntry = newEntry;
                }
                public void Dispose() {
                }
                public void Report(FileKey key, ReplaceOptions flags) {
                    Subscription subscription = registry.GetNode(key).Subscribe(owner, flags);
                    if (subscription != null) {
                        owner.subscriptions.Add(subscription);
                    }
                }
                /// <summary>
                /// Stores the new timestamp, so IsUpToDate and Begin then treat the file as
                /// current.
                /// </summary>
                public void Finish() {
                    owner.Entry = newEntry;
                }
            }
        }
    }
    /// <summary>
    /// Per symbol id: a reference count and a parent id. Going from 0 to a positive count adds one
    /// reference to the parent, and falling to 0 releases one, so an ancestor stays referenced as
    /// long as any descendant is.
    /// </summary>
    private class ReferenceTable {
        private int nextVolume;
        private int releasedCount;
        public int SlotCount {
            get {
                return slots.Length;
            }
        }
        /// <summary>
        /// Volumes must be loaded in slot order starting at 0, which resets the table; any other
        /// order throws. Each record is 8 bytes, count at offset 0 and parent at offset 4. Counts
        /// from every volume are added together, while a parent is stored only for slots new to
        /// this volume. Example: after a volume with 5 slots, one with 8 grows the array to 8 and
        /// sets parents for slots 5 to 7.
        /// </summary>
        public void LoadReferences(int volumeIndex, RecordView data) {
            if (volumeIndex == 0) {
                Reset();
            } else if (volumeIndex != nextVolume) {
                throw new InvalidOperationException("Inconsistent symbol state operation");
            }
            nextVolume = volumeIndex + 1;
            int oldLength = slots.Length;
            int count = data.Count;
            if (count > slots.Length) {
                Array.Resize(ref slots, data.Count);
            }
            for (int i = 1; i < count; i++) {
                int refs = data.ReadField(i, 0);
                int parent = data.ReadField(i, 4);
                AddReference(i, refs);
                if (i >= oldLength) {
                    slots[i].Parent = parent;
                }
            }
        }
        /// <summary>
        /// A negative count throws; zero changes nothing and does not touch the parent.
        /// </summary>
        private void AddReference(int index, int count) {
            if (count < 0) {
                throw new Exception("Invalid reference count: " + count.ToString());
            }
            if (count == 0) {
                return;
            }
            int previous = slots[index].References;
            slots[index].References += count;
            if (previous == 0) {
                int parent = slots[index].Parent;
                if (parent > 0) {
                    AddReference(parent, 1);
                }
            }
        }
        /// <summary>
        /// releasedCount counts slots whose count reached zero.
        /// </summary>
        private void ReleaseReference(int index) {
            int remaining = --slots[index].References;
            if (remaining == 0) {
                releasedCount++;
                int parent = slots[index].Parent;
                if (parent > 0) {
                    ReleaseReference(parent);
                }
            }
        }
        public bool IsReferenced(int index) {
            return DataExtensions.TryGet(slots, index).References > 0;
        }
        public void Reset() {
            slots = new RefSlot[0];
            releasedCount = 0;
            nextVolume = 0;
        }
        /// <summary>
        /// The data is a list of varint differences between ascending symbol ids. Example: values
        /// 3, 2, 5 give ids 3, 5 and 10, each gaining or losing one reference; ChangeKind.None
        /// reads the list without changing anything.
        /// </summary>
        public void ApplyChanges(ByteSlice data, ChangeKind change) {
            if (data.length != 0) {
                BinaryBlockReader reader = data.CreateReader();
                int id = 0;
                while (!reader.AtEnd) {
                    long delta = reader.ReadVarint(false);
                    id += (int)delta;
                    if (change == ChangeKind.Added) {
                        AddReference(id, 1);
                    } else if (change == ChangeKind.Removed) {
                        ReleaseReference(id);
                    }
                }
            }
        }
        private RefSlot[] slots = new RefSlot[0];
        /// <summary>
        /// Stored as 8 bytes per slot, matching the layout LoadReferences reads.
        /// </summary>
        public struct RefSlot {
            public int References;
            public int Parent;
            public override string ToString() {
                return string.Format("refs={0}, parent={1}", (object)References, (object)Parent);
            }
        }
    }
    /// <summary>
    /// One volume opened from its stream: header, file and symbol tables layered on the previous
    /// volume, reference counts, per-file timestamps, a child bit mask and four delta-coded lists
    /// (file to symbols, symbol to files, symbol to children, language to symbols). Validity of its
    /// files against current timestamps is computed separately.
    /// </summary>
    private class CacheVolume : IDisposable, IByteSource2, IVolumeReader {
        private readonly Stream stream;
        private readonly ReferenceTable references;
        public readonly SymbolIndex FileTable;
        public readonly SymbolIndex SymbolTable;
        private readonly int totalFiles;
        private readonly int usedSymbols;
        private readonly IStreamOpener fileSymbols;
        private readonly IStreamOpener symbolFiles;
        private readonly IStreamOpener childIndex;
        private readonly IStreamOpener languageIndex;
        private readonly OffsetTable fileTimes;
        private readonly ByteBitMask childMask;
        private readonly VolumeBlocks.BlockLocation referenceBlock;
        public readonly int volumeIndex;
        public readonly byte[] previousTag;
        private VolumeValidity validity;
        public readonly Guid volumeGuid;
        public bool IsComplete {
            get {
                return validity.IsFullyValid;
            }
        }
        /// <summary>
        /// Reads in the exact order WriteVolume writes. The size counts bytes from just after the
        /// version field and must match what was read. The stored previous GUID must equal the
        /// previous volume's GUID, or the zero GUID for the first volume. The reference block is
        /// only located here and read later.
        /// </summary>
        public CacheVolume(CacheVolume previous, Stream stream, ReferenceTable references, VolumeDump dumpTracer = null) {
            this.stream = stream;
            this.references = references;
            BinaryReader reader = new BinaryReader(this.stream);
            if (!reader.ReadBytes(Signature.Length).SequenceEqual(Signature)) {
                throw new Exception("Mismatching symbol cache signature");
            }
            if (reader.ReadInt32() != FormatVersion) {
                throw new Exception("Unexpected format version");
            }
            long start = this.stream.Position;
            long size = reader.ReadInt64();
            volumeGuid = new Guid(reader.ReadBytes(16));
            Guid previousGuid = new Guid(reader.ReadBytes(16));
            Guid expectedGuid;
            if (previous == null) {
                expectedGuid = default(Guid);
            } else {
                expectedGuid = previous.volumeGuid;
            }
            if (previousGuid != expectedGuid) {
                throw new Exception("Mismatching previous volume GUID");
            }
            int tagLength = reader.ReadInt32();
            previousTag = reader.ReadBytes(tagLength);
            using (dumpTracer?.BeginSection(VolumeDump.ygi.e8g)) {
                FileTable = SymbolIndex.Load(previous != null ? previous.FileTable : null, this.stream);
            }
            using (dumpTracer?.BeginSection(VolumeDump.ygi.ttb)) {
                SymbolTable = SymbolIndex.Load(previous != null ? previous.SymbolTable : null, this.stream);
            }
            totalFiles = reader.ReadInt32();
            usedSymbols = reader.ReadInt32();
            referenceBlock = VolumeBlocks.SkipBlock(reader);
            using (dumpTracer?.BeginSection(VolumeDump.ygi.enf)) {
                fileTimes = VolumeBlocks.ReadOffsetTable(reader);
            }
            using (dumpTracer?.BeginSection(VolumeDump.ygi.t34)) {
                childMask = VolumeBlocks.ReadBitMask(reader);
            }
            using (dumpTracer?.BeginSection(VolumeDump.ygi.nn4)) {
                fileSymbols = VolumeFactory2.OpenReader(this.stream);
            }
            using (dumpTracer?.BeginSection(VolumeDump.ygi.vx1)) {
                symbolFiles = VolumeFactory2.OpenReader(this.stream);
            }
            using (dumpTracer?.BeginSection(VolumeDump.ygi.gqg)) {
                childIndex = VolumeFactory2.OpenReader(this.stream);
            }
            using (dumpTracer?.BeginSection(VolumeDump.ygi.o64)) {
                languageIndex = VolumeFactory2.OpenReader(this.stream);
            }
            // The first volume keeps index 0; each later one is one more than its base.
            if (previous != null) {
                volumeIndex = previous.volumeIndex + 1;
            }
            if (this.stream.Position - start != size) {
                throw new Exception("Volume size does not match the header");
            }
            if (dumpTracer != null) {
                dumpTracer.WriteLine("Volume GUID: " + volumeGuid.ToString());
                dumpTracer.WriteLine(string.Format("Total files: {0}, new files: {1}, file table size: {2}", FileTable.EndId, FileTable.EndId - FileTable.FirstId, fileTimes.Count));
                dumpTracer.WriteLine(string.Format("Total symbols: {0}, new symbols: {1}", SymbolTable.EndId, SymbolTable.EndId - SymbolTable.FirstId));
            }
            dumpTracer?.WriteFiles(FileTable, fileTimes);
        }
        public void Dispose() {
            stream?.Dispose();
        }
        /// <summary>
        /// Without a mask yet, or when changedFiles is null, the whole validity is computed.
        /// Otherwise only changed files that exist in this volume with a stored timestamp are
        /// rechecked, and a change of validity adds or releases that file's symbol references.
        /// </summary>
        public void ApplyQuery(SymbolQuery query, IFileTimestamps timestamps, ReferenceTable references, DocumentInfo[] changedFiles) {
            FileKey key;
            key = default(FileKey);
            if (validity.HasMask && changedFiles != null) {
                foreach (DocumentInfo file in changedFiles) {
                    if (FileKey.FromDocumentPath(file.Path, ref key)) {
                        int fileId = FindFileId(key, Direction.Backward);
                        if (fileId > 0) {
                            int stored = fileTimes.TryGet(fileId).GetValueOrDefault();
                            if (stored != 0) {
                                int current = ToCacheTimestamp(file.LastChanged);
                                ChangeKind change = validity.SetValid(fileId, stored == current);
                                if (change != ChangeKind.None) {
                                    references.ApplyChanges(fileSymbols.Open(fileId, this), change);
                                }
                            }
                        }
                    }
                }
                return;
            }
            validity = ComputeValidity(timestamps, query.fileIndex);
        }
        /// <summary>
        /// Loads this volume's stored counts into the shared table, so volumes must be processed in
        /// slot order. Files start valid; each with a stored timestamp is compared with the
        /// snapshot's time, or the file system's if the snapshot lacks it, and a mismatch marks it
        /// invalid and releases its symbols. A timestamp of 0 means the file has no data in this
        /// volume.
        /// </summary>
        private VolumeValidity ComputeValidity(IFileTimestamps timestamps, Dictionary<string, DocumentInfo> fileIndex) {
            RecordView referenceData = new RecordView(referenceBlock.Read(this), 8);
            FileKey key;
            key = default(FileKey);
            BitSet2 mask = new BitSet2(fileTimes.Count, true);
            references.LoadReferences(volumeIndex, referenceData);
            VolumeValidity result = new VolumeValidity(mask);
            for (int count = fileTimes.Count, fileId = 0; fileId < count; fileId++) {
                if (fileTimes[fileId] != 0 && FileTable.ReadInto(fileId, Direction.Backward, ref key)) {
                    int current;
                    DocumentInfo info;
                    if (fileIndex.TryGetValue(key.GetIndexableName(AccessFlags.None), out info)) {
                        current = ToCacheTimestamp(info.LastChanged);
                    } else {
                        current = ToCacheTimestamp(timestamps.GetModified(key.ToDocumentPath()));
                    }
                    if (current != fileTimes[fileId]) {
                        result.SetValid(fileId, false);
                        references.ApplyChanges(fileSymbols.Open(fileId, this), ChangeKind.Removed);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Used after a merge resets the table: reloads this volume's counts and releases the files
        /// already marked invalid, without checking timestamps again.
        /// </summary>
        public void ReleaseInvalid(ReferenceTable table) {
            RecordView referenceData = new RecordView(referenceBlock.Read(this), 8);
            table.LoadReferences(volumeIndex, referenceData);
            for (int count = fileTimes.Count, fileId = 0; fileId < count; fileId++) {
                if (!validity.IsFileValid(fileId) && fileTimes[fileId] != 0) {
                    table.ApplyChanges(fileSymbols.Open(fileId, this), ChangeKind.Removed);
                }
            }
        }
        /// <summary>
        /// List of varint differences between ascending file ids that use the symbol in this
        /// volume.
        /// </summary>
        internal ByteSlice GetSymbolStream(int symbolId) {
            return symbolFiles.Open(symbolId, this);
        }
        /// <summary>
        /// The lock keeps positioning and reading as one step, since lookups can read one stream
        /// concurrently.
        /// </summary>
        byte[] IByteSource2.Read(long offset, int length) {
            lock (stream) {
                if (offset > stream.Length || offset + length > stream.Length) {
                    throw new Exception("Invalid offset: " + offset.ToString());
                }
                stream.Position = offset;
                byte[] buffer = new byte[length];
                if (stream.Read(buffer, 0, length) != length) {
                    throw new Exception("Failed to read data at offset " + offset.ToString());
                }
                return buffer;
            }
        }
        public void CollectLanguage(int languageId, Dictionary<string, HitCollector> records, int maxCount) {
            ByteSlice data = languageIndex.Open(languageId, this);
            CollectDocuments(data, records, maxCount);
        }
        public void CollectPath(int parentId, Dictionary<string, HitCollector> records, int maxCount) {
            ByteSlice data = childIndex.Open(parentId, this);
            CollectDocuments(data, records, maxCount);
        }
        /// <summary>
        /// The data lists delta-coded symbol ids; only symbols still referenced and with at least
        /// one name become records, keyed by indexable name. Nothing is added once records exceed
        /// maxCount, so up to maxCount + 1 can result.
        /// </summary>
        private void CollectDocuments(ByteSlice data, Dictionary<string, HitCollector> records, int maxCount) {
            if (maxCount >= 0 && records.Count > maxCount) {
                return;
            }
            BinaryBlockReader reader = data.CreateReader();
            int id = 0;
            while (!reader.AtEnd) {
                int delta = (int)reader.ReadVarint(false);
                id += delta;
                if (id < 0 || id >= SymbolTable.EndId) {
                    throw new Exception("Invalid file ID");
                }
                if (references.IsReferenced(id)) {
                    FileKey key = SymbolTable.GetValue(id, Direction.Backward);
                    if (key.NamesUsed > 0) {
                        string name = key.GetIndexableName(AccessFlags.ReadWrite);
                        HitCollector record;
                        if (!records.TryGetValue(name, out record)) {
                            records[name] = record = new HitCollector(key, id);
                        }
                        if (maxCount >= 0 && records.Count > maxCount) {
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Out-of-range ids throw, and so does a volume whose validity was never computed.
        /// </summary>
        internal bool IsValidFile(int fileId) {
            if (fileId < 0 || fileId >= FileTable.EndId) {
                throw new Exception("Invalid file ID");
            }
            return validity.IsFileValid(fileId);
        }
        public int FindFileId(FileKey key, Direction direction) {
            return HashTableExtensions.Lookup<FileKey>(FileTable, key, direction, false);
        }
        /// <summary>
        /// Returns 0 for files with no data in this volume.
        /// </summary>
        public int GetTimestamp(int fileId) {
            return fileTimes.TryGet(fileId).GetValueOrDefault();
        }
        /// <summary>
        /// FindMergeStart uses TotalFiles and ValidFiles; the other fields carry the header's
        /// used-symbol count and the numbers of file and symbol ids this volume added.
        /// </summary>
        public FileValidationSummary Stats {
            get {
                return new FileValidationSummary() {
                    Details = ConnectionStatus.Connecting,
                    TotalFiles = totalFiles,
                    ValidFiles = totalFiles - validity.MissingCount,
                    MissingFiles = usedSymbols,
                    SkippedFiles = FileTable.EndId - FileTable.FirstId,
                    ErrorCount = SymbolTable.EndId - SymbolTable.FirstId
                };
            }
        }
        /// <summary>
        /// Copies each file that has data here and is still valid into the writer, reporting its
        /// symbols by key so they get ids in the writer's own tables; nameless files and symbols
        /// are skipped.
        /// </summary>
        public void WriteValidFiles(VolumeWriter writer) {
            for (int count = fileTimes.Count, fileId = 0; fileId < count; fileId++) {
                if (fileTimes[fileId] != 0 && validity.IsFileValid(fileId)) {
                    FileKey key = FileTable.GetValue(fileId, Direction.Backward);
                    if (key.NamesUsed != 0) {
                        using (IWatchSession session = writer.BeginFileWrite(key, fileTimes[fileId], -1)) {
                            ByteSlice data = fileSymbols.Open(fileId, this);
                            BinaryBlockReader reader = data.CreateReader();
                            int symbolId = 0;
                            while (!reader.AtEnd) {
                                long delta = reader.ReadVarint(false);
                                symbolId += (int)delta;
                                key = SymbolTable.GetValue(symbolId, Direction.Backward);
                                if (key.NamesUsed != 0) {
                                    session.Report(key, ReplaceOptions.None);
                                }
                            }
                            session.Finish();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Id 0 and ids beyond the mask give false.
        /// </summary>
        public bool HasChildren(int symbolId) {
            return symbolId > 0 && symbolId < childMask.Length && childMask[symbolId];
        }
        /// <summary>
        /// The default value has no mask, so HasMask is false until ComputeValidity runs.
        /// </summary>
        private struct VolumeValidity {
            private readonly BitSet2 mask;
            private int missingCount;
            public int MissingCount {
                [ReservedMarker]
                get {
                    return missingCount;
                }
                private set {
                    missingCount = value;
                }
            }
            public bool IsFullyValid {
                get {
                    return MissingCount == 0;
                }
            }
            public bool HasMask {
                get {
                    return mask != null;
                }
            }
            public VolumeValidity(BitSet2 mask) {
                this.mask = mask;
                missingCount = 0;
            }
            public override string ToString() {
                return base.ToString();
            }
            /// <summary>
            /// Ids beyond the mask count as invalid.
            /// </summary>
            public bool IsFileValid(int fileId) {
                if (mask == null) {
                    throw new Exception("The file validity mask has not been computed");
                }
                return fileId < mask.Length && mask[fileId];
            }
            /// <summary>
            /// Returns which reference change the caller must apply: Added when a file turns valid,
            /// Removed when it turns invalid, None when unchanged.
            /// </summary>
            internal ChangeKind SetValid(int fileId, bool valid) {
                if (mask[fileId] == valid) {
                    return ChangeKind.None;
                }
                mask[fileId] = valid;
                if (valid) {
                    MissingCount--;
                    return ChangeKind.Added;
                }
                MissingCount++;
                return ChangeKind.Removed;
            }
        }
    }
    /// <summary>
    /// EncodeTimestamp produces the 4-byte form of a cache timestamp, in machine byte order as
    /// BitConverter gives it.
    /// </summary>
    private static class CacheFormat {
        public const int StartOffset = 0;
        public const int SizeOffset = 4;
        private const int FlagsOffset = 2;
        public const int EntrySize = 8;
        public static ByteSlice EncodeTimestamp(DateTime lastModification) {
            return new ByteSlice(BitConverter.GetBytes(ToCacheTimestamp(lastModification)));
        }
    }
    /// <summary>
    /// Builds a new volume in memory on top of the tables of the volume just before the merge
    /// start; the merged volumes' valid files, pending watches and newly changed files are reported
    /// into it, and WriteVolume then writes it in the layout CacheVolume reads.
    /// </summary>
    private class VolumeWriter : IVolumeReader {
        public readonly SymbolIndex fileTable;
        private readonly SymbolIndex symbolTable;
        private int fileCount;
        private readonly IStreamProvider fileStreams;
        private readonly CompactArray<int> fileTimestamps;
        private readonly IStreamProcessor fileSymbols;
        private readonly IStreamProcessor childLinks;
        private readonly IStreamProcessor languageLinks;
        /// <summary>
        /// Reference count and parent per symbol id, written as the volume's reference block.
        /// </summary>
        private CompactArray<ReferenceTable.RefSlot> slots = new CompactArray<ReferenceTable.RefSlot>(1024, 4, 3);
        public VolumeWriter(CacheVolume previous) {
            fileTable = SymbolIndex.CreateWritable(AccessFlags.None, previous != null ? previous.FileTable : null);
            symbolTable = SymbolIndex.CreateWritable(AccessFlags.ReadWrite, previous != null ? previous.SymbolTable : null);
            WriterPrepass prepass = new WriterPrepass();
            fileStreams = VolumeFactory2.CreateMemoryWriter();
            fileTimestamps = new CompactArray<int>(1024, 4, 3);
            // The three symbol-keyed lists share one prepass factory.
            fileSymbols = VolumeFactory2.CreateDeduplicatingWriter(prepass);
            childLinks = VolumeFactory2.CreateDeduplicatingWriter(prepass);
            languageLinks = VolumeFactory2.CreateDeduplicatingWriter(prepass);
        }
        /// <summary>
        /// A non-positive id is looked up, adding the key if needed. Returns null when no id can be
        /// had or the file already has a timestamp here, so each file is written at most once per
        /// writer and the first write wins.
        /// </summary>
        internal IWatchSession BeginFileWrite(FileKey key, int timestamp, int fileId) {
            if (fileId <= 0) {
                fileId = HashTableExtensions.Lookup<FileKey>(fileTable, key, Direction.Backward, true);
            }
            if (fileId <= 0) {
                return null;
            }
            if (fileTimestamps.TryGet(fileId) != 0) {
                return null;
            }
            return new VolumeBuilder(this, fileId, timestamp);
        }
        public bool HasChanges {
            get {
                return fileStreams.CanRead || fileSymbols.CanRead || childLinks.CanRead || languageLinks.CanRead;
            }
        }
        /// <summary>
        /// The signature starts as zeros and the size as 0, and both are filled in at the end. The
        /// size runs from the size field to the end, matching where the reader starts counting. On
        /// read, the file stream becomes the file-to-symbols list, the file-symbols processor the
        /// symbol-to-files list, then child links and language links. Always returns true.
        /// </summary>
        public bool WriteVolume(Stream stream, Guid previousGuid, ByteSlice previousTag) {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(new byte[Signature.Length]);
            writer.Write(FormatVersion);
            long sizePosition = writer.BaseStream.Position;
            writer.Write(0L);
            writer.Write(Guid.NewGuid().ToByteArray());
            writer.Write(previousGuid.ToByteArray());
            writer.Write(previousTag.length);
            if (previousTag.length > 0) {
                writer.Write(previousTag.data, previousTag.offset, previousTag.length);
            }
            fileTable.Load(stream);
            symbolTable.Load(stream);
            // A symbol is flagged as a parent when any slot names it, and usedSlots counts slots
            // with a positive count, stored as the header's used-symbol total.
            ByteBitMask childMask = new ByteBitMask(symbolTable.EndId, false);
            byte[] slotData = new byte[slots.Length * 8];
            int usedSlots = 0;
            for (int i = 0; i < slots.Length; i++) {
                BitConverter.GetBytes(slots[i].References).CopyTo(slotData, i * 8);
                BitConverter.GetBytes(slots[i].Parent).CopyTo(slotData, i * 8 + 4);
                if (slots[i].Parent >= 0) {
                    childMask[slots[i].Parent] = true;
                }
                if (slots[i].References > 0) {
                    usedSlots++;
                }
            }
            writer.Write(fileCount);
            writer.Write(usedSlots);
            VolumeBlocks.Write(writer, slotData, 8);
            VolumeBlocks.Write(writer, fileTimestamps);
            VolumeBlocks.Write(writer, childMask);
            fileStreams.Load(stream);
            fileSymbols.Load(stream);
            childLinks.Load(stream);
            languageLinks.Load(stream);
            long size = stream.Position - sizePosition;
            stream.Position = sizePosition;
            writer.Write(size);
            stream.Position = 0L;
            writer.Write(Signature);
            return true;
        }
        public int FindFileId(FileKey key, Direction direction) {
            return HashTableExtensions.Lookup<FileKey>(fileTable, key, direction, false);
        }
        public int GetTimestamp(int fileId) {
            return fileTimestamps.TryGet(fileId);
        }
        /// <summary>
        /// For each stream it collects the first varint of every slice handed to it and writes the
        /// distinct values sorted and delta-coded. Example: 9, 2, 5 are written as 2, 3, 4.
        /// </summary>
        private class WriterPrepass : IRenderFactory {
            public IBinarySerializer Create(StreamLength length) {
                return new OffsetCollector(length);
            }
            private class OffsetCollector : IBinarySerializer, IDisposable {
                private HashSet<int> offsets = new HashSet<int>();
                public OffsetCollector(StreamLength length) {
                }
                public void Initialize(ByteSlice data) {
                    BinaryBlockReader reader = new BinaryBlockReader(data.data, data.offset, -1);
                    long value = reader.ReadVarint(false);
                    if (value < 0L || value > int.MaxValue) {
                        throw new Exception("Value too large: " + value.ToString());
                    }
                    offsets.Add((int)value);
                }
                public void Dispose() {
                }
                public void Save(BinaryWriter writer) {
                    int previous = 0;
                    foreach (int offset in offsets.OrderBy(x => x)) {
                        int delta = offset - previous;
                        IoExtensions.WriteVarInt64(writer, delta, false);
                        previous = offset;
                    }
                }
            }
        }
        /// <summary>
        /// Session that collects the symbols of one file for the writer.
        /// </summary>
        private class VolumeBuilder : IWatchSession, IDisposable {
            private readonly VolumeWriter writer;
            private readonly int fileId;
            private readonly int timestamp;
            private bool finished;
            private HashSet<int> symbols = new HashSet<int>();
            public VolumeBuilder(VolumeWriter writer, int fileId, int timestamp) {
                this.writer = writer;
                this.fileId = fileId;
                this.timestamp = timestamp;
            }
            public void Dispose() {
            }
            /// <summary>
            /// The symbol id is found or added. For a new symbol it is listed under its language,
            /// then each shorter prefix of the key is found or added as its parent, the child
            /// records its parent, the parent gains a reference and lists the child; this climbs
            /// while parents are new. Example: a new three-name key whose one-name prefix exists
            /// links to a new two-name parent, which links to the existing one and stops. Each
            /// symbol gains one reference per file.
            /// </summary>
            public void Report(FileKey key, ReplaceOptions flags) {
                int symbolId, languageId;
                bool isNew;
                symbolId = writer.symbolTable.Lookup(key, Direction.Backward, true, out languageId, out isNew);
                if (symbolId <= 0) {
                    return;
                }
                CompactArray<byte> buffer = new CompactArray<byte>(16, 4, 3);
                if (isNew) {
                    buffer.ClearPreservingInternalBuffer();
                    VarintExtensions.WriteVarint(buffer, symbolId, false);
                    if (languageId >= 0) {
                        writer.languageLinks.Process(languageId, new ByteSlice(buffer));
                    }
                    FileKey parentKey = key;
                    int childId = symbolId;
                    while (isNew) {
                        parentKey.NamesUsed--;
                        int parentId = writer.symbolTable.GetOrAddId(parentKey, Direction.Backward, true, out isNew);
                        if (parentId < 0) {
                            break;
                        }
                        writer.slots.ProvideSlot(childId).Parent = parentId;
                        writer.slots.ProvideSlot(parentId).References++;
                        buffer.ClearPreservingInternalBuffer();
                        VarintExtensions.WriteVarint(buffer, childId, false);
                        writer.childLinks.Process(parentId, new ByteSlice(buffer));
                        childId = parentId;
                    }
                }
                if (!symbols.Contains(symbolId)) {
                    symbols.Add(symbolId);
                    writer.slots.ProvideSlot(symbolId).References++;
                }
                buffer.ClearPreservingInternalBuffer();
                VarintExtensions.WriteVarint(buffer, fileId, false);
                writer.fileSymbols.Process(symbolId, new ByteSlice(buffer));
            }
            /// <summary>
            /// Writes the file's symbol ids sorted and delta-coded, then stores the timestamp,
            /// which also makes BeginFileWrite refuse this file afterwards; fileCount grows only
            /// the first time a file gets a timestamp.
            /// </summary>
            public void Finish() {
                finished = true;
                int previous = 0;
                using (Stream stream = writer.fileStreams.OpenRead(fileId, symbols.Count * 4)) {
                    BinaryWriter binaryWriter = new BinaryWriter(stream);
                    foreach (int symbolId in symbols.OrderBy(x => x)) {
                        IoExtensions.WriteVarInt(binaryWriter, (long)(symbolId - previous));
                        previous = symbolId;
                    }
                }
                if (writer.fileTimestamps.ProvideSlot(fileId) == 0) {
                    writer.fileCount++;
                }
                writer.fileTimestamps.ProvideSlot(fileId) = timestamp;
            }
        }
    }
    /// <summary>
    /// One update session over the index. The constructor indexes the snapshot's files by indexable
    /// name in the same form ComputeValidity looks them up, begins reading changes from the current
    /// snapshot, and registers itself as the active query, throwing if another is open.
    /// </summary>
    internal class SymbolQuery : ISessionHost, IDisposable {
        private readonly IToolProvider changes;
        private SymbolCache owner;
        private IChangeSnapshot snapshot;
        public readonly Dictionary<string, DocumentInfo> fileIndex;
        public readonly string Filter;
        private int disposeCount;
        private bool cancelled;
        public SymbolQuery(SymbolCache owner, IChangeSnapshot snapshot, string filter) {
            Filter = filter;
            this.owner = owner;
            changes = this.owner.currentSnapshot?.Begin();
            this.owner.worker?.Start();
            this.snapshot = snapshot;
            fileIndex = new Dictionary<string, DocumentInfo>();
            FileKey key;
            key = default(FileKey);
            foreach (DocumentInfo file in DataExtensions.EnsureNotNull(this.snapshot.Items())) {
                if (FileKey.FromDocumentPath(file.Path, ref key)) {
                    fileIndex[key.GetIndexableName(AccessFlags.None)] = file;
                }
            }
            lock (this.owner.syncRoot) {
                if (this.owner.activeQuery != null) {
                    throw new Exception("The symbol index is already being updated");
                }
                this.owner.activeQuery = this;
            }
        }
        /// <summary>
        /// Only the first call has effect. The snapshot is disposed unless Reload has already taken
        /// it, and the active query must be this one or it throws.
        /// </summary>
        public void Dispose() {
            if (Interlocked.Increment(ref disposeCount) != 1) {
                return;
            }
            ActionDisposable.Dispose(ref snapshot);
            lock (owner.syncRoot) {
                if ((object)owner.activeQuery != (object)this) {
                    throw new Exception("Invalid active query");
                }
                owner.activeQuery = null;
            }
        }
        /// <summary>
        /// True after Close; FindByName checks it to cancel.
        /// </summary>
        public bool IsReady {
            get {
                return cancelled;
            }
            private set {
                cancelled = value;
            }
        }
        public void Close() {
            IsReady = true;
        }
        /// <summary>
        /// Gets the files changed since the current snapshot and refreshes the timestamp of each
        /// one not hidden from the file system, in place. With no current snapshot the array is
        /// null, which makes every volume recompute its validity.
        /// </summary>
        public IProjectCatalog GetCatalog() {
            DocumentInfo[] files = changes?.Tools;
            if (files != null) {
                for (int i = 0; i < files.Length; i++) {
                    if ((files[i].Options & ReadOptions.Hidden) == 0) {
                        files[i] = new DocumentInfo(files[i].Path, files[i].Options, owner.timestamps.GetModified(files[i].Path));
                    }
                }
            }
            owner.PrepareVolumes(this, files);
            return new QueryResult(this, files);
        }
        /// <summary>
        /// Decides for each file reported by the caller whether it is already indexed, opens a
        /// session to record its symbols otherwise, and Reload commits a built volume. Files with
        /// unsaved changes are left out of the list.
        /// </summary>
        private class QueryCursor : IFileWatcher, IDisposable {
            private SymbolQuery query;
            private readonly SymbolCache cache;
            private VolumeWriter writer;
            private FileKey currentKey;
            private bool pendingFlushed;
            private readonly DocumentPath[] files;
            private int mergeStart = -1;
            public QueryCursor(SymbolQuery query, DocumentInfo[] changedFiles) {
                this.query = query;
                cache = query.owner;
                files = changedFiles != null ? changedFiles.Where(file => !file.HasUnsavedChanges).Select(file => file.Path).ToArray() : null;
            }
            public DocumentPath[] Files {
                get {
                    return files;
                }
            }
            /// <summary>
            /// The writer first, then volumes newest first, so the most recent stored timestamp is
            /// seen first.
            /// </summary>
            private IEnumerable<IVolumeReader> EnumerateReaders() {
                if (writer != null) {
                    yield return writer;
                }
                if (cache.volumes != null) {
                    for (int i = cache.volumes.Count - 1; i >= 0; i--) {
                        yield return cache.volumes[i];
                    }
                }
            }
            /// <summary>
            /// Only when the writer holds data: the volume is written into slot mergeStart linked
            /// to the GUID of the volume before it, merged volumes are removed from the end and
            /// their slots reserved, and the slot is committed. Example: with 4 volumes and
            /// mergeStart 2, slots 3 and 2 are dropped and the new volume loads as slot 2. The
            /// reference table is rebuilt from the remaining volumes before loading it, so slot
            /// order holds.
            /// </summary>
            public void Reload(ByteSlice tag) {
                if (writer?.HasChanges ?? false) {
                    int removed;
                    using (Stream stream = cache.bufferWriter.OpenStream(mergeStart, Confirm.Yes) ?? throw new Exception("Failed to start writing volume")) {
                        writer.WriteVolume(stream, DataExtensions.TryGet<CacheVolume>(cache.volumes, mergeStart - 1)?.volumeGuid ?? default(Guid), tag);
                    }
                    removed = 0;
                    for (int i = cache.volumes.Count - 1; i >= mergeStart; i--) {
                        cache.volumes[i].Dispose();
                        cache.volumes.RemoveAt(i);
                        cache.bufferWriter.Reserve(i);
                        removed++;
                    }
                    cache.bufferWriter.Commit(mergeStart);
                    if (removed > 0) {
                        cache.references.Reset();
                        foreach (CacheVolume volume in cache.volumes) {
                            volume.ReleaseInvalid(cache.references);
                        }
                    }
                    writer = null;
                    if (!cache.LoadNextVolume()) {
                        throw new Exception("Failed to load newly constructed index volume");
                    }
                    // The new volume has no mask yet, so this computes its full validity and adds
                    // its counts.
                    cache.volumes.Last().ApplyQuery(query, cache.timestamps, cache.references, new DocumentInfo[0]);
                }
                // The query's snapshot becomes current and the replaced one is retired; clearing
                // the query's field keeps its Dispose from disposing the adopted snapshot.
                lock (query.owner.retiredSnapshots) {
                    if (query.owner.currentSnapshot != null) {
                        query.owner.retiredSnapshots.Add(query.owner.currentSnapshot);
                    }
                    query.owner.currentSnapshot = Interlocked.Exchange(ref query.snapshot, (IChangeSnapshot)null);
                }
            }
            /// <summary>
            /// The file id comes from the first reader, and the chained tables make it valid for
            /// the older ones; if the first reader lacks the key the search ends with 0. The first
            /// positive timestamp is returned.
            /// </summary>
            private int FindTimestamp(FileKey key, out int fileId) {
                fileId = -1;
                foreach (IVolumeReader reader in EnumerateReaders()) {
                    if (fileId == -1) {
                        fileId = reader.FindFileId(key, Direction.Backward);
                        if (fileId == -1) {
                            break;
                        }
                    }
                    int timestamp = reader.GetTimestamp(fileId);
                    if (timestamp > 0) {
                        return timestamp;
                    }
                }
                return 0;
            }
            /// <summary>
            /// A file counts as present when its watch entry is up to date or the newest stored
            /// timestamp equals its time; a stored 0 never matches.
            /// </summary>
            public bool Contains(DocumentInfo file) {
                if (!FileKey.FromDocumentPath(file.Path, ref currentKey)) {
                    return false;
                }
                if (cache.watches.IsUpToDate(file)) {
                    return true;
                }
                int fileId;
                int stored = FindTimestamp(currentKey, out fileId);
                if (stored != 0 && stored == ToCacheTimestamp(file.LastChanged)) {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Files are indexable when neither Recursive nor Hidden is set. Already watched files
            /// get a new watch session; stored, unchanged files get null. Indexable files go to the
            /// writer once it exists or the registry reaches PendingFileLimit; the rest enter the
            /// registry.
            /// </summary>
            public IWatchSession Open(DocumentInfo file) {
                bool indexable = (file.Options & (ReadOptions.Recursive | ReadOptions.Hidden)) == 0;
                if (!FileKey.FromDocumentPath(file.Path, ref currentKey)) {
                    return null;
                }
                IWatchSession session;
                if (cache.watches.TryBeginWatch(file, indexable, out session)) {
                    return session;
                }
                int fileId;
                int stored = FindTimestamp(currentKey, out fileId);
                if (stored != 0 && stored == ToCacheTimestamp(file.LastChanged)) {
                    return null;
                }
                if (indexable) {
                    if (writer != null || cache.watches.ExceedsThreshold(cache.settings)) {
                        // The writer is created once: it starts from the volume before the merge
                        // start, copies the valid files of the merged volumes, and the id is reset
                        // so BeginFileWrite looks the file up in the writer's own table.
                        if (writer == null) {
                            mergeStart = cache.FindMergeStart();
                            writer = new VolumeWriter(DataExtensions.TryGet<CacheVolume>(cache.volumes, mergeStart - 1));
                            for (int i = mergeStart; i < cache.volumes.Count; i++) {
                                fileId = -1;
                                cache.volumes[i].WriteValidFiles(writer);
                            }
                        }
                        // Pending watched files are moved into the writer once per cursor.
                        if (!pendingFlushed) {
                            cache.watches.CommitPending(writer);
                            pendingFlushed = true;
                        }
                        return writer.BeginFileWrite(currentKey, ToCacheTimestamp(file.LastChanged), fileId);
                    }
                }
                return cache.watches.BeginWatch(file, indexable);
            }
            public void Dispose() {
            }
        }
        /// <summary>
        /// Catalog for one query; each lookup goes to the owning cache with this query.
        /// </summary>
        private class QueryResult : IProjectCatalog, IDisposable {
            private readonly SymbolQuery query;
            private readonly DocumentInfo[] files;
            public QueryResult(SymbolQuery query, DocumentInfo[] files) {
                this.query = query;
                this.files = files;
            }
            public void Dispose() {
            }
            public DocumentPath[] FindDocuments(FileKey key) {
                return query.owner.FindDocuments(query, key);
            }
            public IDocumentGroup[] SearchDocuments(string language, int maxCount) {
                return query.owner.SearchDocuments(query, language, maxCount);
            }
            public IHasPosition[] FindChildren(IHasPosition parent, int maxCount) {
                return query.owner.FindChildren(query, parent, maxCount);
            }
            public IHasPosition[] FindByName(string name, int maxCount) {
                return query.owner.FindByName(query, name, maxCount);
            }
            /// <summary>
            /// An empty change list returns no cursor, while a null list still gets one.
            /// </summary>
            public IFileWatcher Load() {
                if (files?.Length == 0) {
                    return null;
                }
                return new QueryCursor(query, files);
            }
            public FileValidationSummary[] GetAll() {
                return query.owner.GetStatistics(query);
            }
        }
    }
    /// <summary>
    /// Lookup hit; the key is cloned and symbolId is -1 for hits found only in the watch registry.
    /// </summary>
    private class SymbolHit : IHasPosition {
        private readonly FileKey position;
        private bool valid;
        public readonly int symbolId;
        public FileKey Position {
            get {
                return position;
            }
        }
        public bool IsValid {
            get {
                return valid;
            }
            private set {
                valid = value;
            }
        }
        public void MarkHasChildren() {
            IsValid = true;
        }
        public SymbolHit(FileKey key, int symbolId) {
            position = key.Clone();
            this.symbolId = symbolId;
        }
        public override string ToString() {
            return Position.ToString();
        }
    }
    /// <summary>
    /// Gathers valid file ids of a symbol volume by volume, then turns them into paths; documents
    /// from the watch registry are added as paths directly.
    /// </summary>
    private class HitCollector : SymbolHit, IDocumentGroup, IHasPosition {
        private HashSet<DocumentPath> paths;
        private HashSet<int> fileIds = new HashSet<int>();
        public HitCollector(FileKey key, int symbolId) : base(key, symbolId) {
        }
        /// <summary>
        /// Returns an empty array when nothing was collected.
        /// </summary>
        public DocumentPath[] Paths {
            get {
                HashSet<DocumentPath> collected = paths;
                DocumentPath[] result;
                if (collected == null) {
                    result = null;
                } else {
                    result = collected.ToArray();
                }
                if (result == null) {
                    result = new DocumentPath[0];
                }
                return result;
            }
        }
        /// <summary>
        /// Uses a file table that must contain every collected id; callers pass the newest volume's
        /// table.
        /// </summary>
        internal void ResolveDocuments(SymbolIndex fileTable) {
            FileKey key;
            key = default(FileKey);
            if (paths == null) {
                paths = new HashSet<DocumentPath>();
            }
            foreach (int id in fileIds) {
                if (fileTable.ReadInto(id, Direction.Backward, ref key)) {
                    paths.Add(key.ToDocumentPath());
                }
            }
        }
        public void AddDocument(DocumentPath path) {
            if (paths == null) {
                paths = new HashSet<DocumentPath>();
            }
            paths.Add(path);
        }
        /// <summary>
        /// Reads the symbol's file list in this volume and keeps only files still valid there; ids
        /// are shared across volumes, so one set holds them all.
        /// </summary>
        public void CollectFromVolume(CacheVolume volume) {
            ByteSlice data = volume.GetSymbolStream(symbolId);
            BinaryBlockReader reader = data.CreateReader();
            int id = 0;
            while (!reader.AtEnd) {
                int delta = (int)reader.ReadVarint(false);
                id += delta;
                if (volume.IsValidFile(id)) {
                    fileIds.Add(id);
                }
            }
        }
    }
    /// <summary>
    /// Reference change for a file: None leaves counts alone, Added adds and Removed releases one
    /// reference per listed symbol.
    /// </summary>
    private enum ChangeKind {
        None = 0,
        Added = 1,
        Removed = 2
    }
    /// <summary>
    /// Lets FindTimestamp query the writer and the loaded volumes in the same way.
    /// </summary>
    private interface IVolumeReader {
        int FindFileId(FileKey key, Direction direction);
        int GetTimestamp(int fileId);
    }
}
