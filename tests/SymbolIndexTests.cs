using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.SymbolIndexes;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own empty temporary directory.
/// Dispose removes that directory with everything the test wrote.
/// </summary>
public class SymbolIndexTests : IDisposable
{
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "symidx-" + Guid.NewGuid().ToString("N"));

	public SymbolIndexTests()
	{
		Directory.CreateDirectory(_Dir);
	}

	public void Dispose()
	{
		Directory.Delete(_Dir, true);
	}

	static ByteSlice Slice(string text) => ByteSlice.FromBytes(Encoding.UTF8.GetBytes(text));

	/// <summary>
	/// An empty slice reads as null rather than "", so a missing value never equals an expected
	/// string.
	/// </summary>
	static string Text(ByteSlice slice) => slice.IsEmpty ? null : Encoding.UTF8.GetString(slice.data, slice.offset, slice.length);

	/// <summary>
	/// Names go outermost first, all as functions with no qualifier. Key() with no names gives the
	/// default key.
	/// </summary>
	static FileKey Key(params string[] names)
	{
		var key = default(FileKey);
		foreach (var name in names)
			key.AddName(name, IndexableNameSubtype.Function, null);
		return key;
	}

	FileStream Create(string name) => new FileStream(Path.Combine(_Dir, name), FileMode.Create, FileAccess.ReadWrite);

	FileStream Open(string name) => new FileStream(Path.Combine(_Dir, name), FileMode.Open, FileAccess.Read);

	// Strings added to a writable volume are found by value and by ID, also after the volume is written and read back.
	[Fact]
	public void HashTableVolumeWritesAndReadsBack()
	{
		// A null base makes this the first volume of its chain.
		var table = VolumeFactory.WrapWritable(null);
		bool added;
		int alpha = table.GetOrAddId(Slice("alpha"), Direction.Backward, true, out added);
		Assert.True(added);
		int beta = table.Lookup(Slice("beta"), Direction.Backward, true);
		Assert.Equal(alpha, table.GetOrAddId(Slice("alpha"), Direction.Backward, true, out added));
		Assert.False(added);
		Assert.Equal("beta", Text(table.GetValue(beta, Direction.Backward)));
		Assert.Equal(0, table.Lookup(Slice(""), Direction.Backward, true));

		// On a writable volume, Load writes the volume into the stream. The file is closed before
		// it is opened again for reading.
		using (var stream = Create("strings.vol"))
			table.Load(stream);
		using (var stream = Open("strings.vol"))
		{
			var loaded = VolumeFactory.WrapReadOnly(null, stream);
			Assert.Equal(alpha, loaded.Lookup(Slice("alpha"), Direction.Backward, false));
			Assert.Equal("beta", Text(loaded.GetValue(beta, Direction.Backward)));
			// A read-only volume answers -1 for a missing string and throws when asked to add one.
			Assert.Equal(-1, loaded.Lookup(Slice("gamma"), Direction.Backward, false));
			Assert.Throws<VolumeFactory.NonWritableVolumeException>(() => loaded.Lookup(Slice("gamma"), Direction.Backward, true));
		}
	}

	// A volume over an older one: Backward reaches the older IDs, Forward only its own; a volume must be read over the one it was written over.
	[Fact]
	public void ChainedVolumesKeepIdsAndRefuseAnotherBase()
	{
		var first = VolumeFactory.WrapWritable(null);
		int alpha = first.Lookup(Slice("alpha"), Direction.Backward, true);
		var firstBytes = new MemoryStream();
		first.Load(firstBytes);
		var firstLoaded = VolumeFactory.WrapReadOnly(null, new MemoryStream(firstBytes.ToArray()));

		var second = VolumeFactory.WrapWritable(firstLoaded);
		Assert.Equal(alpha, second.Lookup(Slice("alpha"), Direction.Backward, true));
		// Forward searches only this volume, so a string held by the base is not found.
		Assert.Equal(-1, second.Lookup(Slice("alpha"), Direction.Forward, false));
		int gamma = second.Lookup(Slice("gamma"), Direction.Backward, true);
		// New IDs continue at the base's EndId, so an ID never repeats along the chain.
		Assert.Equal(firstLoaded.EndId, gamma);
		var secondBytes = new MemoryStream();
		second.Load(secondBytes);

		var secondLoaded = VolumeFactory.WrapReadOnly(firstLoaded, new MemoryStream(secondBytes.ToArray()));
		Assert.Equal("alpha", Text(secondLoaded.GetValue(alpha, Direction.Backward)));
		Assert.True(secondLoaded.GetValue(alpha, Direction.Forward).IsEmpty);
		Assert.Equal(gamma, secondLoaded.Lookup(Slice("gamma"), Direction.Forward, false));
		// A volume written over a base cannot be read without that base.
		Assert.Throws<VolumeFactory.MismatchedVolumeException>(() => VolumeFactory.WrapReadOnly(null, new MemoryStream(secondBytes.ToArray())));
	}

	// Enough strings to regroup the buckets several times; all keep their IDs in memory and on disk.
	[Fact]
	public void ManyStringsSurviveRegrouping()
	{
		var table = VolumeFactory.WrapWritable(null);
		var ids = Enumerable.Range(0, 3000).Select(i => table.Lookup(Slice("symbol_" + i), Direction.Backward, true)).ToArray();
		Assert.Equal(3000, ids.Distinct().Count());
		var bytes = new MemoryStream();
		table.Load(bytes);
		var loaded = VolumeFactory.WrapReadOnly(null, new MemoryStream(bytes.ToArray()));
		// Every seventh string, 429 of the 3000, is checked in the live table and in the reloaded
		// one.
		for (int i = 0; i < ids.Length; i += 7)
		{
			Assert.Equal(ids[i], table.Lookup(Slice("symbol_" + i), Direction.Backward, false));
			Assert.Equal(ids[i], loaded.Lookup(Slice("symbol_" + i), Direction.Backward, false));
			Assert.Equal("symbol_" + i, Text(loaded.GetValue(ids[i], Direction.Backward)));
		}
	}

	// A slice that doesn't start at 0 (e.g. one sampled from another table) finds the same string.
	[Fact]
	public void SliceInsideALargerBufferFindsTheString()
	{
		var table = VolumeFactory.WrapWritable(null);
		int alpha = table.Lookup(Slice("alpha"), Direction.Backward, true);
		// Offset 3 and length 5 pick "alpha" out of "xx:alpha:yy". Hashing and comparing must use
		// only that range.
		var inside = new ByteSlice(Encoding.UTF8.GetBytes("xx:alpha:yy"), 3, 5);
		Assert.Equal(alpha, table.Lookup(inside, Direction.Backward, false));
	}

	// Multi-part names are interned, read back by ID, found by their innermost name string, and reloaded.
	[Fact]
	public void SymbolIndexInternsNamesAndReloads()
	{
		// With ReadWrite, the subtype and qualifier are part of the entry, unlike the
		// AccessFlags.None index below.
		var index = SymbolIndex.CreateWritable(AccessFlags.ReadWrite, null);
		var key = default(FileKey);
		key.AddName("ns", IndexableNameSubtype.Namespace, null);
		key.AddName("run", IndexableNameSubtype.Function, "(int)");
		bool added;
		int id = index.GetOrAddId(key, Direction.Backward, true, out added);
		Assert.True(added);
		int nameId;
		// nameId is the ID of the innermost name string, the same one LookupName finds for "run".
		Assert.Equal(id, index.Lookup(key, Direction.Backward, false, out nameId, out added));
		Assert.False(added);
		Assert.Equal(nameId, index.LookupName("run", Direction.Backward, false));
		// The same outer name with a different inner name is a separate entry.
		Assert.Equal(-1, index.Lookup(Key("ns", "stop"), Direction.Backward, false, out nameId, out added));

		using (var stream = Create("names.idx"))
			index.Load(stream);
		using (var stream = Open("names.idx"))
		{
			var loaded = SymbolIndex.Load(null, stream);
			var back = default(FileKey);
			Assert.True(loaded.ReadInto(id, Direction.Backward, ref back));
			// Parts are joined with "::", and the qualifier follows the last part.
			Assert.Equal("ns::run(int)", back.GetIndexableName(AccessFlags.ReadWrite));
			Assert.Equal((byte)IndexableNameSubtype.Namespace, back[0].Subtype);
			Assert.Equal((byte)IndexableNameSubtype.Function, back[1].Subtype);
			Assert.Equal(id, loaded.Lookup(key, Direction.Backward, false));
			// Only one entry was added, so the ID after it reads nothing.
			Assert.False(loaded.ReadInto(id + 1, Direction.Backward, ref back));
		}
	}

	// Without indexed fields, names differing only in subtype or qualifier are one entry.
	[Fact]
	public void PlainSymbolIndexIgnoresSubtypesAndQualifiers()
	{
		var index = SymbolIndex.CreateWritable(AccessFlags.None, null);
		var first = default(FileKey);
		first.AddName("run", IndexableNameSubtype.Function, "(int)");
		var second = default(FileKey);
		second.AddName("run", IndexableNameSubtype.Variable, null);
		int id = index.Lookup(first, Direction.Backward, true);
		// Subtype and qualifier are dropped, so both keys give one ID and the stored name keeps
		// subtype 0.
		Assert.Equal(id, index.Lookup(second, Direction.Backward, true));
		var back = index.GetValue(id, Direction.Backward);
		Assert.Equal("run", back.GetIndexableName(AccessFlags.ReadWrite));
		Assert.Equal(0, back[0].Subtype);
	}

	class Snapshot : IChangeSnapshot, IToolProvider
	{
		public DocumentInfo[] Tools { get; set; } = new DocumentInfo[0];
		public IToolProvider Begin() => this;
		public DocumentInfo[] Items() => new DocumentInfo[0];
		public void Dispose() { }
	}

	/// <summary>
	/// Each file gets its own fixed write time. The caches compare these times to decide which
	/// indexed files are still current.
	/// </summary>
	string Source(string name, int minute)
	{
		var path = Path.Combine(_Dir, name);
		File.WriteAllText(path, name);
		File.SetLastWriteTime(path, new DateTime(2026, 1, 1, 12, minute, 0));
		return path;
	}

	/// <summary>
	/// The time is read from disk on every call, so after SetLastWriteTime a new Info no longer
	/// matches what was indexed.
	/// </summary>
	static DocumentInfo Info(string path) => new DocumentInfo(new DocumentPath(path), ReadOptions.None, File.GetLastWriteTime(path));

	static void Index(IFileWatcher watcher, string path, params FileKey[] symbols)
	{
		using (var session = watcher.Open(Info(path)))
		{
			foreach (var symbol in symbols)
				session.Report(symbol, ReplaceOptions.None);
			session.Finish();
		}
	}

	/// <summary>
	/// Sorted so the assertions don't depend on the order in which results come back.
	/// </summary>
	static string[] Names(DocumentPath[] paths) => paths.Select(p => Path.GetFileName(p.FullPath)).OrderBy(n => n).ToArray();

	// Files re-indexed through the watcher are written to volumes that later caches read, check against the
	// files' timestamps, search and merge; OpenSymbolFile dumps the volume chain.
	[Fact]
	public void SymbolCacheIndexesFilesAcrossBuilds()
	{
		var volumes = new SymbolVolumeFiles(Path.Combine(_Dir, "index"));
		var files = Enumerable.Range(0, 6).Select(i => Source("f" + i + ".c", i)).ToArray();

		// A threshold of 0 writes every reload into a volume. With the default threshold, as in
		// the next test, a single file is not written.
		using (var cache = new SymbolCache(null, new FileTimestamps(), volumes) { OpenQueryThreshold = 0 })
		using (var query = cache.OpenQuery(new Snapshot()))
		{
			var catalog = query.GetCatalog();
			var watcher = catalog.Load();
			Index(watcher, files[0], Key("ns", "alpha"), Key("ns", "beta"));
			Index(watcher, files[1], Key("ns", "beta"), Key("gamma"));
			Index(watcher, files[2], Key("gamma"));
			Index(watcher, files[3], Key("delta"));
			watcher.Reload();
			Assert.Equal(new[] { "f0.c", "f1.c" }, Names(catalog.FindDocuments(Key("ns", "beta"))));
		}

		// The next build: f1 changed on disk and is re-indexed into a second volume.
		File.SetLastWriteTime(files[1], new DateTime(2026, 1, 2));
		using (var cache = new SymbolCache(null, new FileTimestamps(), volumes) { OpenQueryThreshold = 0 })
		using (var query = cache.OpenQuery(new Snapshot()))
		{
			var catalog = query.GetCatalog();
			// f1's new write time no longer matches its indexed one, so its old entries are left
			// out.
			Assert.Equal(new[] { "f0.c" }, Names(catalog.FindDocuments(Key("ns", "beta"))));
			// An empty key finds an empty list here, not null.
			Assert.Empty(catalog.FindDocuments(Key()));
			var gamma = catalog.SearchDocuments("gamma", 10).Single();
			Assert.Equal("gamma", gamma.Position.ShortName);
			Assert.Equal(new[] { "f2.c" }, Names(gamma.Paths));
			// "LPH" finds "alpha", so the name search matches any part of a name, ignoring case.
			Assert.Equal(new[] { "alpha" }, catalog.FindByName("LPH", 10).Select(h => h.Position.ShortName).ToArray());

			var watcher = catalog.Load();
			Assert.True(watcher.Contains(Info(files[0])));
			Assert.False(watcher.Contains(Info(files[1])));
			Index(watcher, files[1], Key("gamma"), Key("epsilon"));
			watcher.Reload();
			Assert.Equal(new[] { "f1.c", "f2.c" }, Names(catalog.FindDocuments(Key("gamma"))));
		}
		Assert.True(File.Exists(volumes.GetVolumePath(1)));

		// The build after merges the small second volume with the new files instead of adding a third.
		using (var cache = new SymbolCache(null, new FileTimestamps(), volumes) { OpenQueryThreshold = 0 })
		using (var query = cache.OpenQuery(new Snapshot()))
		{
			var catalog = query.GetCatalog();
			var watcher = catalog.Load();
			Index(watcher, files[4], Key("zeta"));
			Index(watcher, files[5], Key("ns", "eta"));
			watcher.Reload();
			// Volume 1 is rewritten with the new files, so no volume 2 appears.
			Assert.False(File.Exists(volumes.GetVolumePath(2)));
			Assert.Equal(new[] { "f4.c" }, Names(catalog.FindDocuments(Key("zeta"))));
			Assert.Equal(new[] { "f5.c" }, Names(catalog.FindDocuments(Key("ns", "eta"))));
			Assert.Equal(new[] { "f1.c" }, Names(catalog.FindDocuments(Key("epsilon"))));
			// Files per volume: volume 0 keeps f0 to f3, its old copy of f1 included, 4 in all.
			// Volume 1 holds f1, f4 and f5, 3 in all.
			Assert.Equal(new[] { 4, 3 }, catalog.GetAll().Select(s => s.TotalFiles).ToArray());
		}

		// Called with the first volume, this writes a .dmp next to each volume of the chain.
		SymbolCache.OpenSymbolFile(volumes.GetVolumePath(0));
		Assert.Contains("f0.c", File.ReadAllText(volumes.GetVolumePath(0) + ".dmp"));
		Assert.Contains("f5.c", File.ReadAllText(volumes.GetVolumePath(1) + ".dmp"));
	}

	// Below the threshold, re-indexed files stay in the in-memory watch and are searched with the volumes.
	[Fact]
	public void FewChangedFilesStayInTheWatch()
	{
		var volumes = new SymbolVolumeFiles(Path.Combine(_Dir, "index"));
		var file = Source("main.c", 0);
		using (var cache = new SymbolCache(null, new FileTimestamps(), volumes))
		using (var query = cache.OpenQuery(new Snapshot()))
		{
			var catalog = query.GetCatalog();
			var watcher = catalog.Load();
			Index(watcher, file, Key("ns", "main"));
			watcher.Reload();
			Assert.False(File.Exists(volumes.GetVolumePath(0)));
			Assert.Equal(new[] { "main.c" }, Names(catalog.FindDocuments(Key("ns", "main"))));
			// Only the full name matches; the namespace alone finds nothing.
			Assert.Empty(catalog.FindDocuments(Key("ns")));
			Assert.Equal("ns::main", catalog.FindByName("mai", 10).Single().Position.GetIndexableName(AccessFlags.ReadWrite));
			Assert.True(watcher.Contains(Info(file)));
		}
	}

	// Past the threshold the watched files go into the new volume with the rest; unsaved documents never do.
	[Fact]
	public void WatchedFilesAreWrittenOnceTheThresholdIsReached()
	{
		var volumes = new SymbolVolumeFiles(Path.Combine(_Dir, "index"));
		string saved = Source("saved.c", 0), unsaved = Source("unsaved.c", 1), next = Source("next.c", 2);
		using (var cache = new SymbolCache(null, new FileTimestamps(), volumes) { OpenQueryThreshold = 1 })
		using (var query = cache.OpenQuery(new Snapshot()))
		{
			var catalog = query.GetCatalog();
			var watcher = catalog.Load();
			Index(watcher, saved, Key("one"));
			// An unsaved document is opened with ReadOptions.Recursive and the current time
			// instead of the file's write time.
			using (var session = watcher.Open(new DocumentInfo(new DocumentPath(unsaved), ReadOptions.Recursive, DateTime.Now)))
			{
				session.Report(Key("two"), ReplaceOptions.None);
				session.Finish();
			}
			Index(watcher, next, Key("three"));
			watcher.Reload();
			// saved.c and next.c go to the volume. The unsaved document stays in the watch and is
			// counted there.
			Assert.Equal(new[] { 2, 1 }, catalog.GetAll().Select(s => s.TotalFiles).ToArray());
			Assert.Equal(new[] { "saved.c" }, Names(catalog.FindDocuments(Key("one"))));
			Assert.Equal(new[] { "unsaved.c" }, Names(catalog.FindDocuments(Key("two"))));
		}
	}

	// The program's go-to-symbol operation over a folder of C files: each query indexes the folder into the cache and
	// quotes the symbols whose names contain the text at their lines.
	[Fact]
	public void GoToSymbolFindsTheFunctionsOfTheFolder()
	{
		File.WriteAllText(Path.Combine(_Dir, "a.c"), "int add(int a, int b)\n{\n\treturn a + b;\n}\n");
		File.WriteAllText(Path.Combine(_Dir, "b.c"), "#include <stdio.h>\n\nint add_twice(int a)\n{\n\treturn add(a, a);\n}\n");
		using (var cache = new SymbolCache(null, new FileTimestamps(), new SymbolVolumeFiles(Path.Combine(_Dir, "index"))))
		{
			var search = new ProgramSymbolSearch(cache, new CCodeModel(), _Dir, "add");
			bool changed = false;
			search.Changed += (s, e) => changed = true;
			search.Refresh();
			// ReadItems advances position, so each search reads from 0.
			int position = 0;
			var items = search.ReadItems(ref position).OrderBy(i => i.Return.Line).ToArray();
			Assert.True(changed);
			Assert.Equal(new[] { "a.c:0 add", "b.c:2 add_twice" }, items.Select(i => string.Format("{0}:{1} {2}", i.File.Path.FileName, i.Position.Line, i.Return.SpanText)));

			var missing = new ProgramSymbolSearch(cache, new CCodeModel(), _Dir, "sub");
			missing.Refresh();
			position = 0;
			Assert.Empty(missing.ReadItems(ref position));
		}
	}

	// An unreadable volume is reported and dropped; the cache starts over without it.
	[Fact]
	public void BrokenVolumeIsDropped()
	{
		var volumes = new SymbolVolumeFiles(Path.Combine(_Dir, "index"));
		File.WriteAllText(volumes.GetVolumePath(0), "not a symbol index");
		using (var cache = new SymbolCache(null, new FileTimestamps(), volumes))
		using (var query = cache.OpenQuery(new Snapshot()))
		{
			var catalog = query.GetCatalog();
			// With the broken volume dropped, FindDocuments gives null rather than an empty list.
			Assert.Null(catalog.FindDocuments(Key("one")));
			Assert.Empty(catalog.GetAll());
		}
		// The unreadable file is deleted, so the next cache does not read it again.
		Assert.False(File.Exists(volumes.GetVolumePath(0)));
	}
}
