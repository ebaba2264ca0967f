/*
 * Keeps an interned list of source directories and a list of locations, where each location pairs
 * a directory id with a file name, and maps each location id to the unit indices recorded for it.
 * While the table is writable, GetOrAddFileId, GetOrAddLocation and AddMapping fill it, with
 * dictionaries handing back existing ids for repeated input. WriteTo stores directories, then
 * locations, then a flattened line index, and Read restores them in the same order. A table that
 * has been read, or whose lookups were released, is read-only. GetLineIndices builds the line
 * index lazily and answers queries by normalized full file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Collections;
using MeldeTia.Tools;

public class FileTable
{
    /// <summary>
    /// Created on the first AddMapping call and holds every mapping added through it; WriteTo
    /// builds from it in preference to lineIndex.
    /// </summary>
    private LineMapBuilder lineMapBuilder;
    /// <summary>
    /// Set by Read, or built once from lineMapBuilder on the first GetLineIndices call.
    /// </summary>
    private LineIndex lineIndex;

    #region Reading functions

    /// <summary>
    /// Paths that start with / get forward slashes and collapsed dot segments, other paths are made full and lower-cased
    /// </summary>
    public static string NormalizePath(string path)
    {
        if(string.IsNullOrEmpty(path))
            return path;
        // Rooted Unix-style paths skip GetFullPath, so they are neither resolved against the
        // current directory nor lower-cased.
        if(path[0] == '/')  
            return PathHelper.CollapseDotSegments(path.Replace('\\', '/'));
        else
        {
            try
            {
                // GetFullPath resolves relative input against the process's current directory.
                // Lower-casing lets differently cased spellings meet in the same filesByName key.
                return Path.GetFullPath(path).ToLower();
            }
            catch
            {
                // Any failure returns the input as given, not lower-cased, so such a path matches
                // only the same exact spelling.
                return path;
            }
        }
    }

    public int EntryCount
    {
        // Counts locations, not directories. FindLines walks ids 0..EntryCount-1 as location ids.
        get { return this.locations.Count; }
    }

    public string GetFileName(MemberRef id)
    {
        // The member's global index is the location id. An id with no location, or a location
        // without a file name, yields null.
        var location = locations?.TryGet(id.GetGlobalIndex());
        if (location == null || location.Value.fileName == null)
            return null;
        // The location's fileId selects the directory that is joined with its file name.
        string directory = this.filePaths?.TryGet(location.Value.fileId);
        return DebugSymbolFile.CombinePath(directory, location.Value.fileName);
    }

    public string GetFileNameById(int id)
    {
        return GetFileName(MemberRef.FromGlobalIndex(id));
    }

    /// <summary>
    /// Dropping both dictionaries makes GetOrAddFileId, GetOrAddLocation and AddMapping throw from
    /// then on.
    /// </summary>
    internal void ReleaseLookups()
    {
        this.fileIdsByPath = null;
        this.locationIds = null;
    }

    /// <summary>
    /// Paths are keyed exactly as passed, with no normalization. For example, adding "a", then "b",
    /// then "a" gives ids 0, 1, 0. An unknown path without create gives -1.
    /// </summary>
    internal int GetOrAddFileId(string path, bool create)
    {
        if (this.fileIdsByPath == null || this.locationIds == null)
            throw new Exception("File table has been completed and is not writable");

        if (string.IsNullOrEmpty(path))
            return -1;

        int index;
        if (this.fileIdsByPath.TryGetValue(path, out index))
            return index;

        if (!create || string.IsNullOrEmpty(path))
            return -1;
        // The id is the list count taken before Add, so id always equals the path's position in
        // filePaths.
        fileIdsByPath[path] = index = filePaths.Count;
        filePaths.Add(path);
        return index;
    }

    /// <summary>
    /// Keys on the (fileId, fileName) pair. An existing pair is returned whatever its values. A new
    /// pair is refused (-1) when create is false, fileId is negative (such as -1 from
    /// GetOrAddFileId), the name is empty, or the name starts with '&lt;'.
    /// </summary>
    internal int GetOrAddLocation(int fileId, string fileName, bool create)
    {
        if (fileIdsByPath == null || locationIds == null)
            throw new Exception("File table has been completed and is not writable");

        var location = new FileLocation(fileId, fileName);
        int locationId;
        if (this.locationIds.TryGetValue(location, out locationId))
            return locationId;

        if (!create || fileId < 0 || string.IsNullOrEmpty(fileName) || fileName.StartsWith("<"))
            return -1;
        // As with directories, the location id is its index in locations.
        locationIds[location] = locationId = this.locations.Count;
        locations.Add(location);
        return locationId;
    }

    /// <summary>
    /// The field order must match Read exactly: the directory count and strings, the location count
    /// and (fileId, fileName) pairs, then the line index.
    /// </summary>
    public void WriteTo(BinaryWriter bw)
    {
        bw.Write(filePaths.Count);
        foreach (string s in filePaths)
            bw.Write(s);

        bw.Write(locations.Count);
        foreach (var location in locations)
        {
            bw.Write(location.fileId);
            bw.Write(location.fileName);
        }
        // Without a builder or a read index, WriteEmpty writes a zero slot count, which
        // LineIndex.Read turns back into null.
        if (this.lineMapBuilder != null)
            this.lineMapBuilder.Build().Write(bw);
        else if (this.lineIndex != null)
            this.lineIndex.Write(bw);
        else
            LineMapBuilder.WriteEmpty(bw);
    }

    public static FileTable Read(BinaryReader br)
    {
        FileTable table = new FileTable();

        int pathCount = br.ReadInt32();
        // Pre-sizing from the stored counts avoids repeated list growth while reading.
        table.filePaths.Capacity = pathCount;
        for (int i = 0; i < pathCount; i++)
            table.filePaths.Add(br.ReadString());

        int locationCount = br.ReadInt32();
        table.locations.Capacity = locationCount;

        for (int i = 0; i < locationCount; i++)
            table.locations.Add(new FileLocation { fileId = br.ReadInt32(), fileName = br.ReadString() });

        table.lineIndex = LineIndex.Read(br);
        // The dictionaries were never filled here, so releasing them makes the loaded table
        // read-only instead of silently issuing duplicate ids.
        table.ReleaseLookups();
        return table;
    }

    #endregion

    /// <summary>
    /// Values for one location keep their insertion order and may repeat.
    /// </summary>
    public void AddMapping(int locationId, int unitIndex)
    {
        if (fileIdsByPath == null || locationIds == null)
            throw new Exception("File table has been completed and is not writable");

        var builder = this.lineMapBuilder ?? (this.lineMapBuilder = new LineMapBuilder());
        builder.AddValue(locationId, unitIndex);
    }

    public IEnumerable<int> GetLineIndices(string path)
    {
        if(string.IsNullOrEmpty(path))
            return null;
        // The lock on locations serializes the lazy Build. Once lineIndex exists it is not
        // rebuilt, so later AddMapping calls show up in WriteTo output but not in lookups.
        lock (this.locations)
        {
            if (lineIndex == null && this.lineMapBuilder != null)
                this.lineIndex = this.lineMapBuilder.Build();

            if (this.lineIndex == null)
                return null;

            // The returned sequence is lazy and runs after the lock is released.
            return lineIndex.FindLines(this, path);
        }
    }

    private readonly List<string> filePaths = new List<string>();
    private readonly List<FileLocation> locations = new List<FileLocation>();
    /// <summary>
    /// These are reverse lookups for filePaths and locations; both are null once the table is
    /// read-only.
    /// </summary>
    private Dictionary<string, int> fileIdsByPath = new Dictionary<string, int>();
    private Dictionary<FileLocation, int> locationIds = new Dictionary<FileLocation, int>();

    /// <summary>
    /// Build flattens the slots, in enumeration order, into one values list plus ends, where
    /// ends[k] is the exclusive end of slot k. If slots enumerate as {5}, {}, {7,8}, the result is
    /// values [5,7,8] and ends [1,1,3].
    /// </summary>
    private class LineMapBuilder
    {
        public void AddValue(int slot, int value)
        {
            this.slots.ProvideSlot(slot).Add(value);
        }

        public LineIndex Build()
        {
            List<int> values = new List<int>();
            List<int> ends = new List<int>();
            foreach (var entry in this.slots)
            {
                entry.AppendValues(values);
                ends.Add(values.Count); 
            }
            return new LineIndex(ends, values);
        }

        public static void WriteEmpty(BinaryWriter bw)
        {
            bw.Write(0);
        }

        private CompactArray<LineSlot> slots = new CompactArray<LineSlot>(1024, 4, 3);

        /// <summary>
        /// The first value is stored inline plus one, so 0 marks an empty slot, and a list is
        /// allocated only from the second value on. Add(0) followed by Add(4) gives firstValue 1
        /// and moreValues [4], and AppendValues yields [0,4].
        /// </summary>
        private struct LineSlot
        {
            private int firstValue;
            private List<int> moreValues;

            public void Add(int value)
            {
                if (this.firstValue == 0)
                {
                    firstValue = value + 1;
                    return;
                }
                (moreValues ?? (moreValues = new List<int>())).Add(value);
            }

            internal void AppendValues(List<int> target)
            {
                if (this.firstValue > 0)
                    target.Add(this.firstValue - 1);
                if(this.moreValues != null)
                    foreach(var v in this.moreValues) 
                        target.Add(v);
            }
        }
    }

    private class LineIndex
    {
        public LineIndex(List<int> ends, List<int> values)
        {
            this.ends = ends;
            this.values = values;
        }

        internal static LineIndex Read(BinaryReader br)
        {
            int slotCount = br.ReadInt32();
            if (slotCount == 0)
                return null;
            List<int> ends = new List<int>(slotCount);
            for (int r = 0; r < slotCount; r++)
                ends.Add(br.ReadInt32());

            // The last end equals the total value count, so Write does not store the count
            // separately.
            int valueCount = ends.Last();
            var values = new List<int>(valueCount);
            for (int r = 0; r < valueCount; r++)
                values.Add(br.ReadInt32());

            return new LineIndex(ends, values);
        }

        private List<int> ends;
        private List<int> values;
        /// <summary>
        /// Maps each normalized file name to all location ids carrying it. It is built once on
        /// first use.
        /// </summary>
        private Dictionary<string, List<int>> filesByName;

        internal IEnumerable<int> FindLines(FileTable table, string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            List<int> indices;
            // Only the one-time build is locked. Later lookups read the finished dictionary.
            lock (this)
            {
                if (this.filesByName == null)
                {
                    this.filesByName = new Dictionary<string, List<int>>();
                    for (int i = 0; i < table.EntryCount; i++)
                    {
                        string fname = table.GetFileNameById(i);
                        // Normalizing each stored name lets different spellings of one file merge
                        // into a single entry.
                        if (!string.IsNullOrEmpty(fname))
                            filesByName.GetOrInsertNew(NormalizePath(fname)).Add(i);
                    }
                }
            }
            if (!filesByName.TryGetValue(NormalizePath(path), out indices))
                return null;

            return this.Enumerate(indices);
        }

        private IEnumerable<int> Enumerate(IEnumerable<int> indices)
        {
            foreach (int i in indices)
            {
                // Location ids without a slot in ends are skipped.
                if(i < 0 || i >= this.ends.Count)
                    continue;
                // Slot i spans [ends[i-1], ends[i]). With ends [1,1,3] and i = 2, this yields
                // values[1] and values[2].
                int start = (i == 0) ? 0 : ends[i - 1];
                foreach (int j in this.Enumerate(start, ends[i]))
                    yield return j;
            }
        }

        private IEnumerable<int> Enumerate(int start, int end)
        {
            for (int i = start; i < end && i >= 0 && i < this.values.Count; i++)
                yield return this.values[i];
        }

        public void Write(BinaryWriter bw)
        {
            bw.Write(this.ends.Count);
            foreach (int v in this.ends)
                bw.Write(v);
            foreach (int v in this.values)
                bw.Write(v);
        }
    }
}

/// <summary>
/// Used as a dictionary key with default struct equality, so two locations match only when both
/// fileId and fileName match.
/// </summary>
internal struct FileLocation
{
    public string fileName;
    public int fileId;

    public FileLocation(int fileId, string fileName)
    {
        this.fileName = fileName;
        this.fileId = fileId;
    }

    public override string ToString()
    {
        return string.Format("{0}:{1}", fileId, fileName);
    }
}
