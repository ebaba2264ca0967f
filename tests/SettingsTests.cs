using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Xunit;

public class SettingsTests : IDisposable
{
	/// <summary>
	/// Each test gets its own instance under xUnit, so each test works in its own folder.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "dravidor-settings-" + Guid.NewGuid().ToString("N"));

	public SettingsTests() => Directory.CreateDirectory(_Dir);

	public void Dispose() => Directory.Delete(_Dir, true);

	string WriteFile(string name, params string[] lines)
	{
		var path = Path.Combine(_Dir, name);
		File.WriteAllLines(path, lines);
		return path;
	}

	// ---- 1. JSON ----

	[Fact]
	public void JsonTextParsesSelectsSetsAndWrites()
	{
		// The parser also takes a hex number, 0x10, which is written back as 16.
		var json = File.ReadAllText(WriteFile("a.json", "{\"a\": [1, 2, 3, {\"b\": \"x y\"}],", " \"n\": -5, \"h\": 0x10, \"t\": true, \"z\": null}"));
		var root = (JsonNode.JsonObject)JsonText.Parse(json);
		Assert.Equal("x y", root.SelectPath("a[3].b").ToString());
		Assert.Equal(-5L, ((JsonNode.JsonInteger)root.SelectPath("n")).Value);
		Assert.Equal(16L, ((JsonNode.JsonInteger)root.SelectPath("h")).Value);
		Assert.True(((JsonNode.JsonBoolean)root.SelectPath("t")).Value);
		Assert.IsType<JsonNode.JsonNull>(root.SelectPath("z"));
		// An index past the end of the array gives null rather than an exception.
		Assert.Null(root.SelectPath("a[7].b"));

		// Set creates what is missing along the path: c becomes an object and d an array.
		root.Set("c.d[0]", "v");
		// Index 4 equals the array's count, so the value is appended.
		root.Set("a[4]", true);
		root.GetOrCreate<JsonNode.JsonArray>("l").Add(new JsonNode.JsonInteger { Value = 7 });
		root.GetOrCreate<JsonNode.JsonArray>("l").Add(new JsonNode.JsonString { Value = "q\"" });
		// ';' separates the entries; a bare number becomes an integer and a quoted value a string.
		root.AddFromQueryString("q.x=1;q.y=\"s\"", true);
		Assert.Equal("v", root.SelectPath("c.d[0]").ToString());
		Assert.IsType<JsonNode.JsonArray>(root.SelectPath("c.d"));
		// GetOrCreate throws when the existing member has another type.
		Assert.Throws<Exception>(() => root.GetOrCreate<JsonNode.JsonObject>("l"));

		string compact = root.ToJsonString(JsonNode.JsonFormat.Compact);
		// Members keep the order in which they were added, so later members come last; the quote
		// inside a string is escaped.
		Assert.Equal("{\"a\":[1,2,3,{\"b\":\"x y\"},true],\"n\":-5,\"h\":16,\"t\":true,\"z\":null,\"c\":{\"d\":[\"v\"]},\"l\":[7,\"q\\\"\"],\"q\":{\"x\":1,\"y\":\"s\"}}", compact);
		string indented = root.ToJsonString(JsonNode.JsonFormat.None);
		// JsonFormat.None indents by two spaces and breaks lines with "\n".
		Assert.Contains("\n  \"n\": -5,\n", indented);
		Assert.Equal(compact, JsonText.Parse(indented).ToJsonString(JsonNode.JsonFormat.Compact));
	}

	[Fact]
	public void JsonNumbersAreReadAndWrittenIndependentOfTheCulture()
	{
		var culture = CultureInfo.CurrentCulture;
		// de-DE uses a decimal comma, so parsing or writing that followed the current culture
		// would give 0,25 and break the JSON.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			var root = (JsonNode.JsonObject)JsonText.Parse("{\"r\":0.25}");
			Assert.Equal(0.25, ((JsonNode.JsonDouble)root.SelectPath("r")).Value);
			Assert.Equal("0.25", root.SelectPath("r").ToString());
			Assert.Equal("{\"r\":0.25}", root.ToJsonString(JsonNode.JsonFormat.Compact));
		}
		finally
		{
			// The culture is restored in finally so tests that follow run with the original one.
			CultureInfo.CurrentCulture = culture;
		}
	}

	public class JsonInner
	{
		public string Name;
		public int[] Values;
	}

	public class JsonOuter
	{
		public int Count;
		public long Big;
		public string Text;
		public bool Flag;
		public bool Off;
		public double Ratio;
		public string[] Tags;
		public JsonInner Inner;
		public JsonInner[] Items;
	}

	[Fact]
	public void JsonSerializerRoundTripsAnObject()
	{
		var obj = new JsonOuter
		{
			Count = 42, Big = 5, Text = "a \"quoted\"\tline", Flag = true, Off = false, Ratio = 2.5, Tags = new[] { "x", "y" },
			Inner = new JsonInner { Name = "in", Values = new[] { 1, -2 } },
			Items = new[] { new JsonInner { Name = "i0", Values = new int[0] } },
		};
		var path = Path.Combine(_Dir, "obj.json");
		File.WriteAllText(path, JsonSerializer.Serialize(obj));
		var back = JsonSerializer.Deserialize<JsonOuter>(JsonText.Parse(File.ReadAllText(path)));
		Assert.Equal(42, back.Count);
		Assert.Equal(5, back.Big);
		Assert.Equal(obj.Text, back.Text);
		Assert.True(back.Flag);
		Assert.False(back.Off);
		Assert.Equal(2.5, back.Ratio);
		Assert.Equal(obj.Tags, back.Tags);
		Assert.Equal("in", back.Inner.Name);
		Assert.Equal(new[] { 1, -2 }, back.Inner.Values);
		Assert.Equal("i0", back.Items.Single().Name);
		Assert.Empty(back.Items[0].Values);
		// A value of the wrong type throws by default; with true the field is skipped and keeps
		// its default, 0.
		Assert.Throws<Exception>(() => JsonSerializer.Deserialize<JsonOuter>(JsonText.Parse("{\"Count\": \"x\"}")));
		Assert.Equal(0, JsonSerializer.Deserialize<JsonOuter>(JsonText.Parse("{\"Count\": \"x\"}"), true).Count);
	}

	// ---- 2. Settings documents ----

	static string Value(SettingsDocument doc, string path)
	{
		var setting = doc.Root.FindItemByPath<SettingsDocument.ISetting>(path, out int length);
		// FindItemByPath may stop at the deepest item it finds; only a match over the whole path
		// counts as a value.
		return setting != null && length == path.Length ? setting.Value : null;
	}

	[Fact]
	public void SettingsDocumentLoadsWritesDiffsAndCopies()
	{
		var path = WriteFile("s.txt",
			"# comment", "name = value", "link => name", "flag", "section:", "\tinner = 1", "\tsub:", "\t\tdeep = x", "other = 2");
		var doc = SettingsDocument.LoadFile(path);
		Assert.Equal("value", Value(doc, "name"));
		Assert.Equal("1", Value(doc, "section/inner"));
		Assert.Equal("x", Value(doc, "section/sub/deep"));
		Assert.Equal("2", Value(doc, "other"));
		Assert.Null(Value(doc, "flag"));
		Assert.True(doc.Root.FindItemByPath<SettingsDocument.ISetting>("link", out _).IsReference);

		doc.SetValue("section/added", "3");
		// SetValueIfPresent changes only settings that exist, and a null value leaves "other" as
		// it was.
		doc.SetValueIfPresent("name", "new");
		doc.SetValueIfPresent("other", null);
		// SetValue adds a new setting and throws for one that already exists.
		Assert.ThrowsAny<Exception>(() => doc.SetValue("name", "again"));
		doc.SaveToFile(path);
		// Saving drops the comment line and puts the added setting at the end of its section.
		Assert.Equal(new[] { "name = new", "link => name", "flag", "section:", "\tinner = 1", "\tsub:", "\t\tdeep = x", "\tadded = 3", "other = 2" }, File.ReadAllLines(path));

		var changed = SettingsDocument.LoadFile(path);
		changed.SetValueIfPresent("section/sub/deep", "y");
		// Diff keeps only settings whose values differ, so the unchanged "name" and "other" are
		// absent.
		var diff = changed.Diff(doc);
		Assert.Equal("y", Value(diff, "section/sub/deep"));
		Assert.Null(Value(diff, "name"));
		Assert.Null(diff.Root.GetItem("other"));

		var target = new SettingsDocument();
		target.SetValue("keep", "k");
		// CopyFrom merges into the target: "keep" stays, and the source is not changed.
		target.CopyFrom(changed);
		Assert.Equal("y", Value(target, "section/sub/deep"));
		Assert.Equal("k", Value(target, "keep"));
		Assert.Null(Value(changed, "keep"));

		var sorted = new MemoryStream();
		// IgnoreCase sorts the names without regard to case, and the header is written first as a
		// '#' line.
		target.WriteTo(sorted, ScanOptions.IgnoreCase, "c");
		Assert.StartsWith("#c" + Environment.NewLine + "flag" + Environment.NewLine + "keep = k", System.Text.Encoding.UTF8.GetString(sorted.ToArray()));
	}

	[Fact]
	public void SettingsParserRejectsInconsistentIndent()
	{
		var path = WriteFile("bad.txt", "section:", "\t\ta = 1", "\tb = 2");
		var ex = Assert.Throws<SettingsParseException>(() => SettingsDocument.LoadFile(path));
		// LineIndex starts at 0, so 2 is the line "\tb = 2", whose indent matches no open level.
		Assert.Equal(2, ex.LineIndex);
	}

	[Fact]
	public void SettingLinkResolverFollowsChainsAndStopsLoops()
	{
		// a leads through b to s/c, which is "end"; x and y link to each other in a loop.
		var doc = SettingsDocument.LoadFile(WriteFile("l.txt", "a => b", "b => s/c", "s:", "\tc = end", "x => y", "y => x"));
		var resolver = new SettingsDocument.SettingLinkResolver(doc);
		Assert.Equal("end", resolver.ResolveValue("a"));
		Assert.Contains("infinite", Assert.Throws<Exception>(() => resolver.ResolveValue("x")).Message);
		// A link to a setting that doesn't exist throws rather than giving null.
		Assert.Contains("Invalid setting link", Assert.Throws<Exception>(() => resolver.ResolveValue("s/none")).Message);
	}

	[Fact]
	public void SourcePathStyleFollowsAlignment()
	{
		// A path starting with '/' is POSIX and a drive path isn't; an empty path gives null.
		var root = SourcePath.Create("/opt/sdk", Alignment.Right);
		Assert.True(root.IsPosix);
		Assert.False(new SourcePath(@"C:\sdk", Alignment.Right).IsPosix);
		Assert.Null(SourcePath.Create("", Alignment.Posix));
		// GetChild resolves ".." and keeps the path relative to the root: "lib/../inc/a.h" becomes
		// "inc/a.h".
		var child = root.GetChild("/opt/sdk/lib/../inc/a.h");
		Assert.Equal("inc/a.h", child.Path);
		Assert.Equal("/opt/sdk/inc/a.h", child.FullPath);
		Assert.Equal("a.h", child.FileName);
		// Only the last extension is compared, and case is ignored: ".GZ" matches "a.tar.gz".
		Assert.True(root.GetChild("lib/a.tar.gz").HasExtension(".GZ"));
		Assert.True(child.IsWithin(root));
		Assert.Equal(root, child.FromRoot("").AsRoot());
	}

	// ---- 3. Reflected settings ----

	public enum EditorKind { Plain, Rich }

	public class Colors
	{
		public string Back = "white";
	}

	[Named("Editor")]
	public class EditorPrefs
	{
		public int TabSize = 4;
		public bool Wrap;
		public string Font = "Mono";
		public EditorKind Kind;
		/// <summary>
		/// Fixed is missing from the reflected children; the readonly Colors is listed because of
		/// its FieldMarker.
		/// </summary>
		public readonly int Fixed = 1;
		[FieldMarker] public readonly Colors Colors = new Colors();
		/// <summary>
		/// A dictionary is listed with one child per key, such as "dark".
		/// </summary>
		[FieldFlag] public Dictionary<string, Colors> Profiles = new Dictionary<string, Colors> { ["dark"] = new Colors { Back = "black" } };
		public int Size { get; set; } = 10;
	}

	public struct Pad
	{
		public int Left;
	}

	public class Other
	{
		/// <summary>
		/// Max is not reflected, so "Max = 3" in an applied tree is ignored without an error.
		/// </summary>
		public const int Max = 9;
		public int Level = 1;
		/// <summary>
		/// Margin is a struct; applying "Left = 5" must write the changed copy back, since the
		/// assertion on Margin.Left checks it.
		/// </summary>
		[FieldMarker] public Pad Margin;
	}

	class Host : ChunkHostBase
	{
	}

	[Fact]
	public void ReflectedObjectListsFieldsNestedObjectsAndDictionaries()
	{
		var children = new ReflectedObject(new EditorPrefs()).GetChildren().ToArray();
		Assert.Equal(new[] { "TabSize", "Wrap", "Font", "Kind", "Colors", "Profiles", "Size" }, children.Select(c => c.Name));
		Assert.Equal(new[] { "Back" }, ((INodeContainer)children[4]).GetChildren().Select(c => c.Name));
		Assert.Equal(new[] { "dark" }, ((INodeContainer)children[5]).GetChildren().Select(c => c.Name));

		var serializer = ChunkHostBase.CreateDefaultSerializer();
		// Nested objects and dictionaries have no value of their own, so their value is null.
		Assert.Equal(new[] { "4", "False", "Mono", "Plain", null, null, "10" }, children.Select(c => serializer.GetValue(c)));
		serializer.SetValue(children[0], "8");
		// Text that doesn't parse is ignored, so the last valid value stays: "eight" keeps 8 and
		// "Unknown" keeps Rich.
		serializer.SetValue(children[0], "eight");
		serializer.SetValue(children[1], "True");
		serializer.SetValue(children[3], "Rich");
		serializer.SetValue(children[3], "Unknown");
		serializer.SetValue(children[6], "12");
		Assert.Equal(new[] { "8", "True", "Mono", "Rich", null, null, "12" }, children.Select(c => serializer.GetValue(c)));
	}

	[Fact]
	public void ChunkHostSnapshotsAndAppliesRegisteredChunks()
	{
		var host = new Host();
		var other = new Other();
		host.RegisterReflectableChunk("Group/Other", other);
		var pool = host.Rent<EditorPrefs>();
		// Rent returns the same pool for a type, so both share one Current.
		Assert.Same(pool.Current, host.Rent<EditorPrefs>().Current);
		// Registering the same object again throws, even under a new name.
		Assert.Throws<Exception>(() => host.RegisterReflectableChunk("Again", other));

		var snapshot = host.CreateSnapshot();
		// Registered chunks use their path, Named chunks their name; nested objects and dictionary
		// entries become sections.
		Assert.Equal("1", Value(snapshot, "Group/Other/Level"));
		Assert.Equal("Mono", Value(snapshot, "Editor/Font"));
		Assert.Equal("black", Value(snapshot, "Editor/Profiles/dark/Back"));

		int moved = 0;
		pool.Moved += (s, e) => moved++;
		// "Level => base" is resolved through the link to 3, and the new dictionary key "light" is
		// added.
		var doc = SettingsDocument.LoadFile(WriteFile("h.txt", "base = 3", "Group:", "\tOther:", "\t\tLevel => base", "\t\tMax = 3", "\t\tMargin:", "\t\t\tLeft = 5", "Editor:", "\tColors:", "\t\tBack = red", "\tProfiles:", "\t\tlight:", "\t\t\tBack = beige"));
		host.ApplyTree(doc);
		Assert.Equal(3, other.Level);
		Assert.Equal(5, other.Margin.Left);
		Assert.Equal("red", pool.Current.Colors.Back);
		Assert.Equal("beige", pool.Current.Profiles["light"].Back);
		// One ApplyTree raises Moved once and raises the version once.
		Assert.Equal(1, moved);
		Assert.Equal(1, host.Version);
		// The snapshot keeps the link text "base", not the resolved 3.
		Assert.Equal("base", host.CreateSnapshot().Root.FindItemByPath<SettingsDocument.ISetting>("Group/Other/Level", out _).Value);
	}

	[Fact]
	public void FileSettings2LoadsAndSavesOnlyWhenDirty()
	{
		var path = WriteFile("prefs.txt", "Editor:", "\tTabSize = 8", "\tUnknown = keep", "Extra = 1");
		var settings = new FileSettings2(path, true);
		var pool = settings.Rent<EditorPrefs>();
		Assert.Equal(8, pool.Current.TabSize);

		// A change made through Current doesn't mark the pool dirty, so Clear writes nothing and
		// the file keeps 8.
		pool.Current.TabSize = 2;
		pool.Clear();
		Assert.Equal("\tTabSize = 8", File.ReadAllLines(path)[1]);

		// Acquire marks the pool dirty, so the save writes the earlier TabSize 2 as well.
		// "Unknown" and "Extra" are kept.
		pool.Acquire().Wrap = true;
		pool.Release();
		pool.Clear();
		var saved = SettingsDocument.LoadFile(path);
		Assert.Equal("2", Value(saved, "Editor/TabSize"));
		Assert.Equal("True", Value(saved, "Editor/Wrap"));
		Assert.Equal("keep", Value(saved, "Editor/Unknown"));
		Assert.Equal("1", Value(saved, "Extra"));
		Assert.Equal(2, new FileSettings2(path, true).Rent<EditorPrefs>().Current.TabSize);
	}

	// ---- 4. XML and file-backed objects ----

	public class Item : SerializationHelper.SerializableObjectWithFileNameTracking
	{
		public string Name;
		public int Size;
	}

	public class Bag
	{
		public List<string> Names = new List<string>();
		public int Version;
	}

	[Fact]
	public void SerializationHelperUsesStringsFilesGzipAndBytes()
	{
		var item = new Item { Name = "a", Size = 3 };
		Assert.Equal(3, SerializationHelper.DeserializeFromString<Item>(SerializationHelper.SerializeToString(item)).Size);
		// An empty string gives null instead of an exception.
		Assert.Null(SerializationHelper.DeserializeFromString<Item>(""));
		Assert.Equal("a", SerializationHelper.LoadFromBytes<Item>(SerializationHelper.SaveToBytes(item)).Name);

		var path = Path.Combine(_Dir, "item.xml");
		SerializationHelper.SaveToFile(item, path);
		Assert.Equal("a", SerializationHelper.LoadFromFile<Item>(path).Name);
		using (var gz = new GZipStream(File.Create(path + ".gz"), CompressionMode.Compress))
			SerializationHelper.WriteToStream(new Item { Name = "zipped" }, gz);
		// With the .xml gone, LoadFromFile and XmlHelper.Load read path + ".gz" instead.
		File.Delete(path);
		Assert.Equal("zipped", SerializationHelper.LoadFromFile<Item>(path).Name);
		Assert.Equal("zipped", XmlHelper.Load<Item>(path).Name);
		// With neither file present, the error says the file does not exist.
		Assert.Contains("does not exist", Assert.Throws<Exception>(() => SerializationHelper.LoadFromFile<Item>(Path.Combine(_Dir, "none.xml"))).Message);

		var element = SerializationHelper.SerializeToElement(item, "Stored", false);
		Assert.Equal("a", SerializationHelper.DeserializeElement<Item>(element).Name);
		Assert.Equal(3, XmlHelper.Load<Item>(XmlHelper.ToXmlElement(item, "X", false)).Size);
	}

	[Fact]
	public void SerializationHelperSavesToTheAppDataFolderOfTheSetting()
	{
		var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		// On Linux, LocalApplicationData follows XDG_DATA_HOME, which keeps the files inside the
		// temp folder. It is restored in finally.
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", _Dir);
		try
		{
			var item = new Item { Name = "n", Size = 1 };
			SerializationHelper.SaveToAppData(item, "app", "my:file.v1", ".itm");
			// ':' and '.' in the name become '_': "my:file.v1" is saved as "my_file_v1.itm".
			Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "app", "my_file_v1.itm"), item.SavedFileName);
			Assert.StartsWith(_Dir, item.SavedFileName);
			item.Size = 2;
			// The item already has a SavedFileName, so "other" is not used; the one file is
			// overwritten, which is why LoadAll finds a single item with Size 2.
			SerializationHelper.SaveToAppData(item, "app", "other", ".itm");
			var all = SerializationHelper.LoadAllFromAppData<Item>("app", ".itm");
			Assert.Equal(2, all.Single().Size);
			Assert.Equal(item.SavedFileName, all[0].SavedFileName);
		}
		finally
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
		}
	}

	[Fact]
	public void ObjectFileCacheSavesWithBackupAndUpdates()
	{
		var path = Path.Combine(_Dir, "sub", "bag.xml");
		// The folder "sub" doesn't exist yet, and a missing file gives a new, empty object.
		var cache = SerializationHelper.OpenCollection<Bag>(path, Capabilities.Read);
		Assert.Empty(cache.Current.Names);
		cache.Current.Names.Add("one");
		cache.Save();
		cache.Current.Version = 2;
		cache.Save();
		Assert.Equal(2, SerializationHelper.LoadFromFile<Bag>(path).Version);
		// Each save moves the previous file to ".old", so after the second save it holds Version
		// 0.
		Assert.Equal(0, SerializationHelper.LoadFromFile<Bag>(Path.ChangeExtension(path, ".old")).Version);

		cache.Update(b => { b.Names.Add("two"); return b; });
		Assert.Equal(new[] { "one", "two" }, cache.Current.Names);
		var fresh = new ObjectFileCache<Bag>(path);
		Assert.Equal(new[] { "one", "two" }, fresh.Current.Names);
		// A fresh cache loads the file once.
		Assert.Equal(1, fresh.LoadCount);

		File.WriteAllText(path, "broken");
		// With Write, a broken file gives a new object, while the default throws; Append lets
		// Update replace the broken file.
		Assert.Empty(new ObjectFileCache<Bag>(path, Capabilities.Write).Current.Names);
		Assert.ThrowsAny<Exception>(() => new ObjectFileCache<Bag>(path).Current);
		new ObjectFileCache<Bag>(path, Capabilities.Append).Update(b => { b.Version = 9; return b; });
		Assert.Equal(9, new ObjectFileCache<Bag>(path).Current.Version);
	}

	[Fact]
	public void FileSettingsLoadsOrCreatesAndSaves()
	{
		var path = Path.Combine(_Dir, "dir", "fs.xml");
		var settings = new FileSettings<Bag>(path);
		Assert.Equal(0, settings.Value.Version);
		settings.Value.Version = 4;
		settings.Save();
		Assert.Equal(4, new FileSettings<Bag>(path).Value.Version);
		File.WriteAllText(path, "<Bag");
		// Broken XML makes FileSettings start from a new object instead of throwing.
		Assert.Equal(0, new FileSettings<Bag>(path).Value.Version);
	}

	[Fact]
	public void DirectoryStoreSavesLoadsAndSorts()
	{
		var errors = new List<string>();
		var store = new DirectoryStore<Item>(Path.Combine(_Dir, "items"), ".item", i => i.Name, (f, e) => errors.Add(f));
		var a = new Item { Name = "a/b", Size = 1 };
		Assert.True(store.TrySave(a, null));
		// '/' in the name becomes '_' in the file name.
		Assert.EndsWith("a_b.item", a.SavedFileName);
		var b = new Item { Name = "b", Size = 2 };
		store.TrySave(b, null);
		// Item a is made an hour older, and it is listed after b. "bad.item" is skipped and
		// reported once to the error callback.
		File.SetLastWriteTimeUtc(a.SavedFileName, DateTime.UtcNow.AddHours(-1));
		File.WriteAllText(Path.Combine(store.Directory, "bad.item"), "x");
		Assert.Equal(new[] { "b", "a/b" }, store.LoadSortedItems().Select(i => i.Name));
		Assert.Single(errors);
		Assert.Equal(1, store.TryLoad("a/b").Size);
		Assert.Null(store.TryLoad("none"));
	}

	[Fact]
	public void KeyedFileStoreAddsFindsReloadsAndRemoves()
	{
		var folder = Path.Combine(_Dir, "keyed");
		var store = new KeyedFileStore<string, Item>(folder, ".xml", i => i.Name);
		var entry = store.Add(new Item { Name = "first", Size = 1 });
		// The key is the full file path made from the name.
		Assert.Equal(Path.Combine(folder, "first.xml"), entry.Key);
		Assert.Equal("first", entry.Name);
		Assert.Throws<Exception>(() => store.Add(new Item { Name = "first" }));

		var other = new KeyedFileStore<string, Item>(folder, ".xml", i => i.Name);
		Assert.Equal(1, other.Get("first").Current.Size);
		SerializationHelper.SaveToFile(new Item { Name = "second", Size = 2 }, Path.Combine(folder, "2.xml"));
		// GetByName looks up the file name "2", not the Name field.
		Assert.Equal(2, other.GetByName("2").Current.Size);
		Assert.Equal(new[] { "first", "second" }, other.LoadEntries().Select(e => e.Current.Name).OrderBy(n => n));

		SerializationHelper.SaveToFile(new Item { Name = "first", Size = 5 }, entry.Key);
		// A newer write time makes the store reload the entry, which then shows Size 5.
		File.SetLastWriteTime(entry.Key, DateTime.Now.AddMinutes(1));
		Assert.Equal(5, other.Get("first").Current.Size);

		other.Remove("first");
		Assert.False(File.Exists(entry.Key));
		// Clear deletes the entry's file, so no entries remain.
		other.Get("second").Clear();
		Assert.Empty(other.LoadEntries());
	}

	[Fact]
	public void XmlNodeExtensionsSelectElementsAndAttributes()
	{
		var doc = new XmlDocument();
		doc.Load(WriteFile("x.xml", "<r xmlns:p='urn:p'><e a='1'/><e/><!--c--><p:f/></r>"));
		var elements = doc.DocumentElement.SelectElements("*").ToArray();
		// "*" matches elements only: the comment is skipped and the prefixed element is counted,
		// giving 3.
		Assert.Equal(3, elements.Length);
		Assert.True(elements[0].TryGetAttribute("a", out var a));
		Assert.Equal("1", a);
		Assert.False(elements[1].TryGetAttribute("a", out _));
		var ns = new XmlNamespaceManager(doc.NameTable);
		ns.AddNamespace("q", "urn:p");
		Assert.Single(doc.SelectElements("//q:f", ns));
		// A match that isn't an element gives null.
		Assert.Null(doc.SelectSingleElement("//comment()"));
		Assert.Equal("e", doc.SelectSingleElement("//e").Name);
	}

	// ---- 5. Binary reflection serialization ----

	public enum Shade { Dark, Light = 7 }

	public class BlockLeaf
	{
		public string Label;
		public byte Tag;
	}

	public class BlockRoot
	{
		public int I = -3;
		public uint U = 0xFFFFFFF0;
		public long L = -1L << 40;
		public ulong UL = ulong.MaxValue;
		public bool B = true;
		public byte Small = 200;
		public string S = "héllo";
		public string NullText;
		public Shade Shade = Shade.Light;
		public byte[] Raw = { 1, 2, 3 };
		public int[] Numbers = { 5, 6 };
		public int? Maybe = 9;
		public int? Nothing;
		public BlockLeaf Leaf = new BlockLeaf { Label = "leaf", Tag = 4 };
		public BlockLeaf[] Leaves = { new BlockLeaf { Label = "x", Tag = 1 } };
		/// <summary>
		/// Static fields are not serialized.
		/// </summary>
		public static int Ignored = 1;
	}

	[Fact]
	public void BlockSerializerRoundTrips()
	{
		foreach (var flags in new[] { BlockSerializer.SerializeOptions.None, BlockSerializer.SerializeOptions.NullMarkers })
		{
			var path = Path.Combine(_Dir, "block" + flags);
			File.WriteAllBytes(path, BlockSerializer.Serialize(new BlockRoot(), flags));
			var back = BlockDeserializer.Deserialize<BlockRoot>(File.ReadAllBytes(path), 0, flags);
			Assert.Equal(new object[] { -3, 0xFFFFFFF0, -1L << 40, ulong.MaxValue, true, (byte)200, "héllo", Shade.Light, 9, null },
				new object[] { back.I, back.U, back.L, back.UL, back.B, back.Small, back.S, back.Shade, back.Maybe, back.Nothing });
			// Without NullMarkers a null string comes back as "", and with them as null.
			Assert.Equal(flags == BlockSerializer.SerializeOptions.None ? "" : null, back.NullText);
			Assert.Equal(new byte[] { 1, 2, 3 }, back.Raw);
			Assert.Equal(new[] { 5, 6 }, back.Numbers);
			Assert.Equal(("leaf", (byte)4), (back.Leaf.Label, back.Leaf.Tag));
			Assert.Equal("x", back.Leaves.Single().Label);
		}
		var bytes = BlockSerializer.Serialize(new BlockRoot());
		// One byte short throws CorruptBlockException rather than returning part of an object.
		Assert.Throws<BlockDeserializer.CorruptBlockException>(() => BlockDeserializer.Deserialize<BlockRoot>(bytes.Take(bytes.Length - 1).ToArray()));
	}
}
