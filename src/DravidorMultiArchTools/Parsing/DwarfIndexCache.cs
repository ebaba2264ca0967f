/*
 * Builds a name- and address-searchable index over a symbol table (the ProcedureInfo list) and a
 * collection of debug records, and saves it to or loads it from a binary cache stream. The
 * constructor either takes ready-made entries or builds them with BuildEntries. BuildEntries
 * chains symbols that share an address, attaches each debug record to a matching symbol by name or
 * by address, and optionally builds sorted address ranges for address lookups. Load checks the
 * header against the caller's flags, access and timestamp, reads the parts in the same order Save
 * writes them, and can shift all stored addresses to new section addresses through
 * RelocationApplier. Several lookup maps are built lazily on first use and then kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Tools;

public class DwarfIndexCache
{
	private readonly CacheFlags flags;
	public readonly ImageSectionInfo[] sections;
	public readonly SymbolCollection debugFile;
	/// <summary>
	/// Procedures with a null or empty name are already dropped here, so every
	/// IndexEntry.symbolIndex and every Save/Load record position refers to this filtered array.
	/// </summary>
	public readonly ProcedureInfo[] symbols;
	public readonly int buildStamp;
	/// <summary>
	/// When BuildEntries made them, entries are sorted case-insensitively by name;
	/// AddressRange.entryIndex and the per-file lists hold positions in this array.
	/// </summary>
	public readonly IndexEntry[] entries;
	public readonly AddressDelta[] auxTables;
	/// <summary>
	/// Kept sorted by start address, because FindRangeEntry's binary search depends on that order.
	/// </summary>
	public readonly AddressRange[] addressRanges;
	/// <summary>
	/// True only when Load applied no relocation, meaning the stored section addresses are still
	/// the ones in effect.
	/// </summary>
	private readonly bool sectionsAreOriginal;
	private Dictionary<string, DebugType> typesByName;
	private Dictionary<string, int> entryIndexByName;

	const string CacheSignature = "XXDWARFCACHE";
	const int CurrentFormatVersion = 3;
	/// <summary>
	/// Bytes per ProcedureInfo record: Save sizes its buffer with it and Load reads this many bytes
	/// per symbol, so it must match what WriteTo and ReadFrom produce.
	/// </summary>
	const int SymbolRecordSize = 30;

	private Dictionary<string, DebugEntry[]> symbolsByName;
	private int[][] entriesByFile;
	/// <summary>
	/// Each value packs a unit index in the high 32 bits and a record index in the low 32 bits;
	/// GetSymbolFromKey unpacks it.
	/// </summary>
	private ulong[][] symbolsByFile;

	public string ResolveKey(MemberRef key)
	{
		return debugFile.Files.GetFileName(key);
	}

	/// <summary>
	/// Null or empty names return null without building the map. Any other name builds the whole
	/// type map once, on the first call.
	/// </summary>
	public DebugType FindTypeByName(string name)
	{
		if (string.IsNullOrEmpty(name))
			return null;
		if (typesByName == null)
			typesByName = debugFile.BuildTypeMap();
		return DataExtensions.GetOrDefault(typesByName, name);
	}

	/// <summary>
	/// When a type is only a declaration, this looks up a complete type with the same name and
	/// keeps the original if none is found. Typedefs are resolved both before the check and after
	/// the lookup, because the found type can be a typedef too.
	/// </summary>
	public DebugType ResolveTypeDeclaration(DebugType type, bool resolveTypedefs)
	{
		if (resolveTypedefs)
			type = type?.ResolveTypedef();
		if (type == null || !type.IsIncomplete)
			return type;

		type = FindTypeByName(type.Name) ?? type;
		if (resolveTypedefs)
			type = type.ResolveTypedef();
		return type;
	}

	/// <summary>
	/// Decides whether a later symbol at the same address becomes the chain head. A candidate whose
	/// Binding is not Two beats one whose Binding is Two, then the greater Length wins, then a
	/// non-Empty Kind beats Empty. For example, if neither is Two and the lengths are 0 and 16, the
	/// 16-byte candidate replaces. A full tie keeps the existing one.
	/// </summary>
	private static bool ShouldReplace(ProcedureInfo existing, ProcedureInfo candidate)
	{
		bool existingIsTwo = existing.Binding == ErrorCode.Two;
		bool candidateIsTwo = candidate.Binding == ErrorCode.Two;
		if (existingIsTwo != candidateIsTwo)
			return existingIsTwo;

		if (candidate.Length != existing.Length)
			return candidate.Length > existing.Length;

		bool existingIsEmpty = existing.Kind == ElementKind.Empty;
		bool candidateIsEmpty = candidate.Kind == ElementKind.Empty;
		if (existingIsEmpty != candidateIsEmpty)
			return existingIsEmpty;

		return false;
	}

	public DwarfIndexCache(SymbolCollection debugFile, IEnumerable<ProcedureInfo> symbols, CacheFlags flags, int buildStamp, ImageSectionInfo[] sections, IndexEntry[] entries = null, AddressDelta[] auxTables = null, AddressRange[] addressRanges = null, IRangeProvider rangeProvider = null, bool sectionsAreOriginal = false)
	{
		this.buildStamp = buildStamp;
		this.flags = flags;
		this.sections = sections;
		this.sectionsAreOriginal = sectionsAreOriginal;
		this.debugFile = debugFile;
		this.symbols = symbols.Where(s => !string.IsNullOrEmpty(s.Name)).ToArray();

		// Entries loaded from a stream carry no owner, so each one is re-attached. Indexing into
		// the array matters because IndexEntry is a struct, and a foreach copy would not keep the
		// change.
		if (entries != null)
		{
			this.entries = entries;
			for (int i = 0; i < this.entries.Length; i++)
				this.entries[i].Attach(this);
		}
		else
			this.entries = BuildEntries(flags, rangeProvider, out addressRanges);

		this.auxTables = auxTables;
		this.addressRanges = addressRanges;
	}

	/// <summary>
	/// Returns the sections only when they are unrelocated originals; after any relocation the
	/// caller gets false and null.
	/// </summary>
	public bool TryGetSections(out ImageSectionInfo[] result)
	{
		if (sectionsAreOriginal)
			result = sections;
		else
			result = null;
		return sectionsAreOriginal && result != null;
	}

	/// <summary>
	/// Reads a decimal length at position and then that many characters. For "_ZL3foo" with
	/// position 3, it reads "3", takes "foo" and leaves position at 7. It returns null when there
	/// are no digits or the length runs past the end.
	/// </summary>
	private static string ParseLengthPrefixedName(string name, ref int position)
	{
		int start = position;
		while (position < name.Length && char.IsNumber(name[position]))
			position++;

		int length;
		if (int.TryParse(name.Substring(start, position - start), out length) && length <= name.Length - position)
		{
			string result = name.Substring(position, length);
			position += length;
			return result;
		}
		return null;
	}

	/// <summary>
	/// Two passes. The first makes one node per symbol, maps it by name, and chains nodes that
	/// share an address. The second attaches each debug record to a node by name or by address. A
	/// record reference that no node keeps can become its own external entry when ranges are built.
	/// </summary>
	private IndexEntry[] BuildEntries(CacheFlags cacheFlags, IRangeProvider rangeProvider, out AddressRange[] ranges)
	{
		var entriesByAddress = new Dictionary<ulong, IndexEntry.EntryChainNode>();
		var entriesByName = new Dictionary<string, IndexEntry.EntryChainNode>();
		var nodes = new List<IndexEntry.EntryChainNode>();
		bool buildRanges = (cacheFlags & CacheFlags.BuildAddressRanges) != 0;

		for (int i = 0; i < symbols.Length; i++)
		{
			var node = new IndexEntry.EntryChainNode(this, i);
			string name = symbols[i].Name;
			if (name != null)
			{
				// A later symbol with the same name overwrites the earlier one in the name map.
				entriesByName[name] = node;
				if (name.StartsWith("_ZL"))
				{
					int position = 3;
					string plainName = ParseLengthPrefixedName(name, ref position);
					// The inner name is mapped only when the length prefix uses up the whole name:
					// "_ZL3foo" also maps "foo", while "_ZL3foobar" stops at position 7 of 10 and
					// is not mapped.
					if (plainName != null && position == name.Length)
						entriesByName[plainName] = node;
				}
			}

			if (symbols[i].Address != 0)
			{
				bool replace = false;
				IndexEntry.EntryChainNode existing;
				if (entriesByAddress.TryGetValue(symbols[i].Address, out existing))
				{
					// The map always holds the chain head. A new node either becomes the head with
					// the old head after it, or is linked in right after the current head.
					if (ShouldReplace(existing.Entry.Raw, symbols[i]))
						replace = true;
					node.Link(existing, replace);
				}
				else
					replace = true;

				if (replace)
					entriesByAddress[symbols[i].Address] = node;
			}
			nodes.Add(node);
		}

		for (int unitIndex = 0; unitIndex < debugFile.Symbols.Length; unitIndex++)
		{
			DebugSymbolFile unit = debugFile.Symbols[unitIndex];
			for (int recordIndex = 0; recordIndex < unit.EntryCount; recordIndex++)
			{
				IndexEntry.EntryChainNode node = null;
				DebugSymbolFile.DebugRecord record = unit.GetRecord(recordIndex);
				// The cache flags choose whether function records, variable records, or both get
				// indexed; parameters and inlined variables are always skipped.
				if ((cacheFlags & CacheFlags.IncludeFunctions) == 0 && record.IsFunction)
					continue;
				if ((cacheFlags & CacheFlags.IncludeVariables) == 0 && !record.IsFunction)
					continue;
				if (record.IsParameter || record.IsInlinedVariable)
					continue;

				string displayName = record.DisplayName;
				// Name matching is skipped for local variables and complete functions, so those
				// only match by start address.
				if (displayName != null && DataExtensions.IsNonTrivial(displayName) && !record.IsLocalVariable && !record.IsCompleteFunction)
					entriesByName.TryGetValue(displayName, out node);

				if (node == null)
				{
					if (record.HasValidAddress)
						entriesByAddress.TryGetValue(record.StartAddress, out node);
					// When several symbols share the record's address, a node is chosen only if
					// exactly one chain member's name starts with the record's display name;
					// otherwise there is no match.
					if (node?.Next != null)
						node = node.FindUniqueMatch(record.DisplayName);
				}

				if (node == null && record.HasValidAddress && !string.IsNullOrEmpty(record.Name))
				{
					// A record with an address and a name but no matching symbol gets its own
					// unlinked node, registered at its address so later records at the same
					// address merge into it.
					entriesByAddress[record.StartAddress] = node = new IndexEntry.EntryChainNode(this, IndexEntry.UnlinkedIndex);
					nodes.Add(node);
				}

				var reference = new EntryReference(unitIndex, recordIndex);
				// MergeReference returns whichever reference the node did not keep: either the one
				// it replaced or the new one itself.
				if (node != null)
					reference = node.MergeReference(reference, ref record);

				// A leftover reference becomes a separate external entry only while ranges are
				// built, so that its address can still be looked up.
				if (buildRanges && reference.IsValid && reference.HasAddressFlag(debugFile))
					nodes.Add(new IndexEntry.EntryChainNode(this, reference));
			}
		}

		// The final order is by name, ignoring case. Range entry indices are taken from this
		// sorted array, so ranges are built only after sorting.
		var result = nodes.OrderBy(n => n.Key, StringComparer.InvariantCultureIgnoreCase).Select(n => n.Entry).ToArray();
		if (buildRanges)
			ranges = BuildAddressRanges(result, rangeProvider);
		else
			ranges = null;
		return result;
	}

	/// <summary>
	/// Each entry gets at most one range source. The debug record's own address comes first, then
	/// the range provider for records with flag bit 4, then the symbol table's address and length
	/// when UseSymbolTableRanges is set and the Kind is Number.
	/// </summary>
	private AddressRange[] BuildAddressRanges(IndexEntry[] sortedEntries, IRangeProvider rangeProvider)
	{
		var ranges = new List<AddressRange>();
		for (int i = 0; i < sortedEntries.Length; i++)
		{
			// If reading an entry throws, that entry gets no range and the loop continues.
			try
			{
				DebugSymbolFile.DebugRecord record = sortedEntries[i].Symbol.Data;
				if (record.HasValidAddress)
					ranges.Add(new AddressRange(record.StartAddress, record.Size, i));
				else if (record.HasFlagBit(4) && rangeProvider != null)
				{
					foreach (var range in rangeProvider.GetRange(sortedEntries[i].Symbol.Container, record.AlternateAddress))
						ranges.Add(new AddressRange(range.Start, (uint)range.Length, i));
				}
				else if ((flags & CacheFlags.UseSymbolTableRanges) != 0)
				{
					ProcedureInfo raw = sortedEntries[i].Raw;
					if (raw.Kind == ElementKind.Number && raw.Length != 0)
						ranges.Add(new AddressRange(raw.Address, (uint)raw.Length, i));
				}
			}
			catch
			{
			}
		}

		// Entries are sorted by name, not by address, so the ranges must be re-sorted for the
		// binary search in FindRangeEntry.
		ranges.Sort((x, y) => x.startAddress.CompareTo(y.startAddress));
		return ranges.ToArray();
	}

	/// <summary>
	/// On a miss this returns an empty entry that still has this cache as owner, never null.
	/// </summary>
	public IndexEntry FindEntryByName(string name)
	{
		if (entryIndexByName == null)
		{
			entryIndexByName = new Dictionary<string, int>();
			for (int i = 0; i < entries.Length; i++)
			{
				string entryName = entries[i].Name;
				if (entryName != null && entryName != "")
				{
					int existing;
					// For duplicate names a later entry wins, except when it has a zero address
					// and the existing one does not; a nonzero address is never replaced by a zero
					// one.
					if (!entryIndexByName.TryGetValue(entryName, out existing) || entries[existing].Address == 0 || entries[i].Address != 0)
						entryIndexByName[entryName] = i;
				}
			}
		}

		int index;
		if (entryIndexByName.TryGetValue(name ?? "", out index))
			return entries[index];
		return new IndexEntry(this);
	}

	public void Save(Stream stream, FileAccess2 access, long timestamp)
	{
		// A new random collection ID is written at both the start and the end; Load uses it to
		// catch a stream that was written only partly or mixed up.
		Save(stream, access, timestamp, Guid.NewGuid());
	}

	public void Save(Stream stream, FileAccess2 access, long timestamp, Guid collectionId)
	{
		byte[] id = collectionId.ToByteArray();
		var writer = new BinaryWriter(stream);
		// Layout: signature, version, ID, build stamp, flags, access, timestamp and the two
		// trailing counts, then sections, entry records, symbol records, the string table, the
		// debug collection, address deltas, ranges, and the ID again. Load must read in exactly
		// this order.
		writer.Write(Encoding.ASCII.GetBytes(CacheSignature));
		writer.Write(CurrentFormatVersion);
		writer.Write(id);
		writer.Write(buildStamp);
		writer.Write((int)flags);
		writer.Write((int)access);
		writer.Write(timestamp);
		writer.Write(auxTables?.Length ?? 0);
		writer.Write(addressRanges?.Length ?? 0);

		writer.Write(sections.Length);
		for (int i = 0; i < sections.Length; i++)
			sections[i].Write(writer);

		writer.Write(entries.Length);
		// Each entry record is IndexEntry.RecordSize bytes: a 4-byte symbol index plus an 8-byte
		// EntryReference.
		var buffer = new BufferWriter(IndexEntry.RecordSize * entries.Length);
		for (int i = 0; i < entries.Length; i++)
			entries[i].WriteRecord(ref buffer);
		writer.Write(buffer.GetBufferChecked());

		var strings = new StringTableBuilder();
		writer.Write(symbols.Length);
		buffer = new BufferWriter(SymbolRecordSize * symbols.Length);
		for (int i = 0; i < symbols.Length; i++)
			symbols[i].WriteTo(ref buffer, strings);
		writer.Write(buffer.GetBufferChecked());

		byte[] stringData = strings.ToArray();
		writer.Write(stringData.Length);
		writer.Write(stringData);

		debugFile.Save(writer);

		// Deltas and ranges are written relative to the previous item, starting from zero, and
		// their counts are already in the header so Load knows how many to read back.
		if (!DataExtensions.IsNullOrEmpty(auxTables))
		{
			ulong lastAddress = 0;
			long lastOffset = 0;
			foreach (var delta in auxTables)
				delta.WriteDelta(stream, ref lastAddress, ref lastOffset);
		}

		if (!DataExtensions.IsNullOrEmpty(addressRanges))
		{
			ulong lastAddress = 0;
			foreach (var range in addressRanges)
				range.Write(stream, ref lastAddress);
		}

		writer.Write(id);
	}

	/// <summary>
	/// Every header mismatch throws instead of returning null, so callers treat an exception as an
	/// unusable cache. The stored flags and access must include every requested bit: stored flags
	/// 0b0111 accept a request of 0b0101, while stored 0b0100 reject it.
	/// </summary>
	public static DwarfIndexCache Load(Stream stream, long timestamp, CacheFlags flags, FileAccess2 access, SectionEntry[] sectionOverrides)
	{
		var reader = new BinaryReader(stream);
		if (!reader.ReadBytes(CacheSignature.Length).SequenceEqual(Encoding.ASCII.GetBytes(CacheSignature)))
			throw new Exception("Mismatching signature");
		if (reader.ReadInt32() != CurrentFormatVersion)
			throw new Exception("Mismatching format version");

		byte[] collectionId = reader.ReadBytes(16);
		int buildStamp = reader.ReadInt32();
		int storedFlags = reader.ReadInt32();
		var storedAccess = (FileAccess2)reader.ReadInt32();
		if ((storedFlags & (int)flags) != (int)flags)
			throw new Exception("Mismatching format flags");
		if ((storedAccess & access) != access)
			throw new Exception("Mismatching format flags");
		if (reader.ReadInt64() != timestamp)
			throw new Exception("Mismatching timestamp");

		int auxTableCount = reader.ReadInt32();
		int rangeCount = reader.ReadInt32();

		var sections = new ImageSectionInfo[reader.ReadInt32()];
		for (int i = 0; i < sections.Length; i++)
			sections[i].Read(reader);

		var entries = new IndexEntry[reader.ReadInt32()];
		var recordReader = new BufferReader(reader.ReadBytes(IndexEntry.RecordSize * entries.Length), 0);
		for (int i = 0; i < entries.Length; i++)
			entries[i].ReadRecord(ref recordReader);

		// The symbol record bytes come before the string table in the stream, so they are read
		// into a buffer first and decoded once the strings are available.
		var symbols = new ProcedureInfo[reader.ReadInt32()];
		recordReader = new BufferReader(reader.ReadBytes(SymbolRecordSize * symbols.Length), 0);
		var strings = new StringTable(reader.ReadBytes(reader.ReadInt32()));
		for (int i = 0; i < symbols.Length; i++)
			symbols[i].ReadFrom(ref recordReader, strings);

		SymbolCollection debugFile = SymbolCollection.Load(reader);

		AddressDelta[] auxTables = null;
		if (auxTableCount != 0)
		{
			auxTables = new AddressDelta[auxTableCount];
			ulong lastAddress = 0;
			long lastOffset = 0;
			for (int i = 0; i < auxTableCount; i++)
				auxTables[i] = AddressDelta.ReadDelta(stream, ref lastAddress, ref lastOffset);
		}

		AddressRange[] ranges = null;
		if (rangeCount != 0)
		{
			ranges = new AddressRange[rangeCount];
			ulong lastAddress = 0;
			for (int i = 0; i < rangeCount; i++)
				ranges[i] = AddressRange.Read(stream, ref lastAddress);
		}

		byte[] storedCollectionId = reader.ReadBytes(collectionId.Length);
		// Relocation happens when overrides are given or any stored section has a nonzero relative
		// address. Otherwise the stored sections are used as they are and marked original.
		bool noSectionOffsets = !sections.Any(s => s.RelativeAddress != 0);
		var relocatedSections = (ImageSectionInfo[])sections.Clone();
		bool sectionsAreOriginal = false;

		if (sectionOverrides != null || !noSectionOffsets)
		{
			Dictionary<string, ulong> overrides = sectionOverrides != null ? DataExtensions.ToOverridingDictionary(sectionOverrides, s => s.Name ?? "", s => s.Address, null) : null;
			for (int i = 0; i < relocatedSections.Length; i++)
			{
				// Each section takes the override address with the same name when there is one,
				// and its stored relative address otherwise.
				if (overrides == null || relocatedSections[i].Name == null || !overrides.TryGetValue(relocatedSections[i].Name, out relocatedSections[i].Address))
					relocatedSections[i].Address = relocatedSections[i].RelativeAddress;
			}

			// Moves symbol, debug-record, unit, delta and range addresses from the stored section
			// layout to the relocated one, in place, before the cache object is built.
			new RelocationApplier(sections, relocatedSections).Apply(symbols, debugFile.Symbols, auxTables, ranges);
		}
		else
			sectionsAreOriginal = true;

		if (!collectionId.SequenceEqual(storedCollectionId))
			throw new Exception("Mismatching saved collection ID");

		// Relocation can shift sections by different amounts and reorder ranges, so they are
		// sorted again to keep the order FindRangeEntry needs.
		if (!IsSortedByStart(ranges))
			ranges = ranges.OrderBy(r => r.startAddress).ToArray();

		return new DwarfIndexCache(debugFile, symbols, flags, buildStamp, relocatedSections, entries, auxTables, ranges, null, sectionsAreOriginal);
	}

	/// <summary>
	/// Null counts as sorted. Equal start addresses are allowed.
	/// </summary>
	private static bool IsSortedByStart(AddressRange[] ranges)
	{
		if (ranges == null)
			return true;

		ulong last = 0;
		foreach (var range in ranges)
		{
			if (range.startAddress < last)
				return false;
			last = range.startAddress;
		}
		return true;
	}

	public DebugEntry[] GetSymbolsByName(string name)
	{
		if (string.IsNullOrEmpty(name))
			return new DebugEntry[0];
		// Only complete functions are in the map, keyed by display name; unknown names return an
		// empty array.
		return DataExtensions.GetOrDefault(GetSymbolMap(), name ?? "") ?? new DebugEntry[0];
	}

	public DebugEntry GetFirstSymbol(string name)
	{
		DebugEntry[] found = DataExtensions.GetOrDefault(GetSymbolMap(), name ?? "");
		if (found == null)
			return default(DebugEntry);
		return found.FirstOrDefault();
	}

	/// <summary>
	/// Yields one record per distinct display name: the first in each group.
	/// </summary>
	public IEnumerable<DebugEntry> AllSymbols
	{
		get
		{
			return GetSymbolMap().Select(kv => kv.Value[0]);
		}
	}

	private Dictionary<string, DebugEntry[]> GetSymbolMap()
	{
		var map = symbolsByName;
		if (map == null)
		{
			map = symbolsByName = DataExtensions.ToOverridingDictionary(
				debugFile.Symbols
					.SelectMany(f => (IEnumerable<DebugEntry>)f.Entries)
					.Where(s => s.Data.IsCompleteFunction)
					.GroupBy(s => s.Data.DisplayName ?? ""),
				g => g.Key,
				g => g.ToArray(),
				null);
		}
		return map;
	}

	/// <summary>
	/// The binary search finds a starting index, then the first loop moves forward to the last
	/// range that starts at or below the address. The second loop walks backward, so an earlier and
	/// longer range that overlaps the address can still match. For example, with ranges 0x100
	/// (length 0x100) and 0x180 (length 0x10), address 0x1A0 misses the second range and is found
	/// in the first.
	/// </summary>
	public IndexEntry FindRangeEntry(ulong address)
	{
		AddressRange[] ranges = addressRanges;
		int index;
		if (ranges == null)
			index = -1;
		else
			index = DataExtensions.BinarySearchForLowerBound<AddressRange, ulong>(ranges, address, (r, a) => r.startAddress.CompareTo(a));

		if (index < 0)
			return default(IndexEntry);

		while (index >= 0 && index < addressRanges.Length - 1 && addressRanges[index + 1].startAddress <= address)
			index++;

		while (index >= 0 && index < addressRanges.Length)
		{
			AddressRange range = addressRanges[index];
			if (range.startAddress > address)
				return default(IndexEntry);
			// Ranges are half-open: the start is inside, start plus length is not.
			if (range.Contains(address))
				return DataExtensions.TryGet(entries, range.entryIndex);
			index--;
		}

		return default(IndexEntry);
	}

	public DebugEntry GetSymbolAt(ulong address)
	{
		return FindRangeEntry(address).Symbol;
	}

	/// <summary>
	/// Returns null both for an unknown file and for a known file with no entries. The index is
	/// built on the first call and reused after that.
	/// </summary>
	public IndexEntry[] GetEntriesByFile(string file)
	{
		int fileIndex = debugFile.FindFileIndex(file);
		if (fileIndex < 0)
			return null;

		if (entriesByFile == null)
			entriesByFile = BuildEntriesByFile();

		int[] indices = DataExtensions.TryGet(entriesByFile, fileIndex);
		if (indices == null)
			return null;
		return DataExtensions.ArraySelect<int, IndexEntry>(indices, GetEntryAt);
	}

	public DebugEntry[] GetSymbolsByFile(string file)
	{
		int fileIndex = debugFile.FindFileIndex(file);
		if (fileIndex < 0)
			return null;

		if (symbolsByFile == null)
			symbolsByFile = BuildSymbolsByFile();

		ulong[] keys = DataExtensions.TryGet(symbolsByFile, fileIndex);
		if (keys == null)
			return null;
		return DataExtensions.ArraySelect<ulong, DebugEntry>(keys, GetSymbolFromKey);
	}

	/// <summary>
	/// Entries whose file index falls outside the file table are left out.
	/// </summary>
	private int[][] BuildEntriesByFile()
	{
		var lists = new List<int>[debugFile.Files.EntryCount];
		for (int i = 0; i < entries.Length; i++)
		{
			int fileIndex = entries[i].Symbol.FileRef.GetGlobalIndex();
			if (fileIndex >= 0 && fileIndex < lists.Length)
				(lists[fileIndex] ?? (lists[fileIndex] = new List<int>())).Add(i);
		}
		return DataExtensions.ArraySelect<List<int>, int[]>(lists, l => l?.ToArray());
	}

	private ulong[][] BuildSymbolsByFile()
	{
		var lists = new List<ulong>[debugFile.Files.EntryCount];
		for (int unitIndex = 0; unitIndex < debugFile.Symbols.Length; unitIndex++)
		{
			for (int recordIndex = 0; recordIndex < debugFile.Symbols[unitIndex].EntryCount; recordIndex++)
			{
				DebugSymbolFile.DebugRecord record = debugFile.Symbols[unitIndex].GetRecord(recordIndex);
				if (record.IsCompleteFunction && !DataExtensions.IsNullOrEmpty(record.DisplayName))
				{
					int fileIndex = record.File.GetGlobalIndex();
					if (fileIndex >= 0 && fileIndex < lists.Length)
						(lists[fileIndex] ?? (lists[fileIndex] = new List<ulong>())).Add((ulong)unitIndex << 32 | (uint)recordIndex);
				}
			}
		}
		return DataExtensions.ArraySelect<List<ulong>, ulong[]>(lists, l => l?.ToArray());
	}

	/// <summary>
	/// Treats each section's relative address as the address the debug records currently use, and
	/// moves only the debug units onto the addresses now in the given sections.
	/// </summary>
	public static void ApplyRelocations(SymbolCollection debugFile, ImageSectionInfo[] sections)
	{
		var original = (ImageSectionInfo[])sections.Clone();
		for (int i = 0; i < original.Length; i++)
			original[i].Address = original[i].RelativeAddress;

		new RelocationApplier(original, sections).Apply(null, debugFile.Symbols, null, null);
	}

	private IndexEntry GetEntryAt(int index)
	{
		return entries[index];
	}

	private DebugEntry GetSymbolFromKey(ulong key)
	{
		return new DebugEntry(debugFile.Symbols[key >> 32], (int)key);
	}

	/// <summary>
	/// Locates a debug record by unit index and record index; Invalid uses -1 for both. The
	/// serialized form is two Int32 values, 8 bytes.
	/// </summary>
	public struct EntryReference
	{
		private readonly int unitIndex;
		private readonly int recordIndex;
		public const int RecordSize = 8;

		public bool IsValid
		{
			get
			{
				return unitIndex >= 0 && recordIndex >= 0;
			}
		}

		public EntryReference(int unitIndex, int recordIndex)
		{
			this.unitIndex = unitIndex;
			this.recordIndex = recordIndex;
		}

		public override string ToString()
		{
			if (!IsValid)
				return "(invalid)";
			return string.Format("{0}:{1}", unitIndex, recordIndex);
		}

		internal DebugEntry GetSymbol(SymbolCollection collection)
		{
			// A negative record index gives default values rather than an exception. An
			// out-of-range unit is handled through TryGet.
			if (recordIndex < 0)
				return default(DebugEntry);
			return new DebugEntry(DataExtensions.TryGet(collection.Symbols, unitIndex), recordIndex);
		}

		internal ulong GetAddress(SymbolCollection collection)
		{
			if (recordIndex < 0)
				return 0;
			return DataExtensions.TryGet(collection.Symbols, unitIndex)?.GetAddress(recordIndex) ?? 0;
		}

		internal DebugSymbolFile.DebugRecord GetDebugEntry(SymbolCollection collection)
		{
			if (recordIndex < 0)
				return default(DebugSymbolFile.DebugRecord);
			return DataExtensions.TryGet(collection.Symbols, unitIndex)?.GetRecord(recordIndex) ?? default(DebugSymbolFile.DebugRecord);
		}

		public void Write(ref BufferWriter writer)
		{
			writer.WriteInt32(unitIndex);
			writer.WriteInt32(recordIndex);
		}

		public static EntryReference Read(ref BufferReader reader)
		{
			int unit = reader.ReadInt32();
			int record = reader.ReadInt32();
			return new EntryReference(unit, record);
		}

		/// <summary>
		/// True only when the unit exists, the address is not ulong.MaxValue, and bit 0 of the
		/// returned flags is set.
		/// </summary>
		internal bool HasAddressFlag(SymbolCollection collection)
		{
			DebugSymbolFile unit = DataExtensions.TryGet(collection.Symbols, unitIndex);
			if (unit != null)
			{
				byte addressFlags;
				ulong address = unit.GetAddressAndFlags(recordIndex, out addressFlags);
				int mask = 1;
				return address != ulong.MaxValue && (addressFlags & mask) == mask;
			}
			return false;
		}

		public static EntryReference Invalid = new EntryReference(-1, -1);
	}

	/// <summary>
	/// Connects one symbol-table entry (symbolIndex &gt;= 0) and/or one debug record reference.
	/// symbolIndex is UnlinkedIndex for nodes created from debug records alone and ExternalIndex
	/// for leftover references kept only for address lookup.
	/// </summary>
	public struct IndexEntry
	{
		private DwarfIndexCache owner;
		private int symbolIndex;
		private EntryReference reference;
		public const int RecordSize = 12;
		public const int UnlinkedIndex = -1;
		public const int ExternalIndex = -2;

		public IndexEntry(DwarfIndexCache owner)
		{
			this.owner = owner;
			symbolIndex = UnlinkedIndex;
			reference = EntryReference.Invalid;
		}

		public bool IsExternal
		{
			get
			{
				return symbolIndex == ExternalIndex;
			}
		}

		internal void WriteRecord(ref BufferWriter writer)
		{
			writer.WriteInt32(symbolIndex);
			reference.Write(ref writer);
		}

		internal void ReadRecord(ref BufferReader reader)
		{
			symbolIndex = reader.ReadInt32();
			reference = EntryReference.Read(ref reader);
		}

		public DebugEntry Symbol
		{
			get
			{
				if (owner != null)
					return reference.GetSymbol(owner.debugFile);
				return default(DebugEntry);
			}
		}

		public SourceLocation Location
		{
			get
			{
				return Symbol.Location;
			}
		}

		public bool HasFile
		{
			get
			{
				return owner != null;
			}
		}

		public string Name
		{
			get
			{
				return Raw.Name ?? Symbol.Data.DisplayName;
			}
		}

		/// <summary>
		/// The symbol table address wins, and the debug record address is used only when that is
		/// zero or there is no symbol.
		/// </summary>
		public ulong Address
		{
			get
			{
				ulong address = 0;
				if (symbolIndex >= 0)
					address = Raw.Address;
				if (address == 0)
					address = reference.GetAddress(owner.debugFile);
				return address;
			}
		}

		/// <summary>
		/// Falls back in order: symbol length, then debug record size, then the size of the
		/// record's type, and finally 0.
		/// </summary>
		public ulong Size
		{
			get
			{
				ulong size = 0;
				if (symbolIndex >= 0)
					size = Raw.Length;
				if (size == 0)
				{
					DebugEntry symbol = reference.GetSymbol(owner.debugFile);
					DebugSymbolFile.DebugRecord record = symbol.Data;
					size = record.Size;
					if (size == 0)
					{
						int? typeSize = symbol.Container?.Module?.Create(record.Type)?.GetSize();
						size = (uint)typeSize.GetValueOrDefault();
					}
				}
				return size;
			}
		}

		/// <summary>
		/// A symbol-backed entry is a definition when its Kind is Number; otherwise the debug
		/// record decides by whether it is a function.
		/// </summary>
		public bool IsDefinition
		{
			get
			{
				if (symbolIndex >= 0)
					return Raw.Kind == ElementKind.Number;
				if (reference.IsValid)
					return reference.GetDebugEntry(owner.debugFile).IsFunction;
				return false;
			}
		}

		public ProcedureInfo Raw
		{
			get
			{
				return DataExtensions.TryGet(owner.symbols, symbolIndex);
			}
		}

		public override string ToString()
		{
			return string.Format("{0} @0x{1:x8}", Name, Address);
		}

		internal void Attach(DwarfIndexCache newOwner)
		{
			owner = newOwner;
		}

		/// <summary>
		/// Used only while BuildEntries runs: it joins symbols that share an address into a singly
		/// linked chain and decides which debug record reference an entry keeps.
		/// </summary>
		internal class EntryChainNode
		{
			private IndexEntry entry;
			private string key;
			private int expectedSize;
			private bool currentIsMerged;
			private bool addressMatched;
			private EntryChainNode next;

			public IndexEntry Entry
			{
				get
				{
					return entry;
				}
			}

			public EntryChainNode(DwarfIndexCache owner, int index)
			{
				entry = new IndexEntry(owner) { symbolIndex = index };
				// Uses the symbol's length as the expected type size. -1 is later used as a
				// sentinel meaning the size has already been matched.
				expectedSize = (int)entry.Raw.Length;
			}

			public EntryChainNode(DwarfIndexCache owner, EntryReference externalReference)
			{
				entry = new IndexEntry(owner) { reference = externalReference, symbolIndex = ExternalIndex };
			}

			/// <summary>
			/// While expectedSize is not negative, a record with a larger type, or any record when
			/// none is held yet, takes over. Once a record's type size equals the expected length,
			/// expectedSize becomes -1 and this stops. After that, a non-merged record replaces a
			/// merged one, and a record starting at the symbol's address replaces one that does
			/// not. For example, with expected size 8, a 4-byte record is taken first and an 8-byte
			/// record then replaces it.
			/// </summary>
			public EntryReference MergeReference(EntryReference newReference, ref DebugSymbolFile.DebugRecord record)
			{
				if (expectedSize >= 0)
				{
					DebugType currentType = entry.Symbol.Type;
					DebugType newType = newReference.GetSymbol(entry.owner.debugFile).Type;
					bool isLarger = (newType?.GetSize()).GetValueOrDefault() > (currentType?.GetSize()).GetValueOrDefault();

					if (expectedSize > 0)
					{
						if (newType?.GetSize() == expectedSize)
							expectedSize = -1;
					}

					if (isLarger || !entry.reference.IsValid)
					{
						EntryReference previous = entry.reference;
						entry.reference = newReference;
						currentIsMerged = record.IsMerged;
						addressMatched = record.HasValidAddress && record.StartAddress == entry.Raw.Address;
						return previous;
					}
				}

				if (currentIsMerged && !record.IsMerged)
				{
					EntryReference previous = entry.reference;
					entry.reference = newReference;
					currentIsMerged = false;
					return previous;
				}

				if (!addressMatched && record.HasValidAddress && record.StartAddress == entry.Raw.Address)
				{
					EntryReference previous = entry.reference;
					entry.reference = newReference;
					addressMatched = true;
					return previous;
				}

				return newReference;
			}

			public EntryChainNode Next
			{
				get
				{
					return next;
				}
				private set
				{
					next = value;
				}
			}

			public string Key
			{
				get
				{
					if (key == null)
						key = entry.Name ?? "";
					return key;
				}
			}

			/// <summary>
			/// As head, this node points at the old head. Otherwise it is inserted right after the
			/// node it is linked to.
			/// </summary>
			public void Link(EntryChainNode other, bool becomeHead)
			{
				if (becomeHead)
				{
					Next = other;
					return;
				}

				Next = other.Next;
				other.Next = this;
			}

			public override string ToString()
			{
				return entry.ToString();
			}

			/// <summary>
			/// Returns a node only when exactly one node from here to the chain's end has a key
			/// starting with the prefix. No match, or two matches, gives null.
			/// </summary>
			public EntryChainNode FindUniqueMatch(string prefix)
			{
				if (prefix == null)
					return null;

				EntryChainNode match = null;
				for (EntryChainNode node = this; node != null; node = node.Next)
				{
					if (node.Key?.StartsWith(prefix) ?? false)
					{
						if (match != null)
							return null;
						match = node;
					}
				}
				return match;
			}
		}
	}

	/// <summary>
	/// A position inside an entry: Address adds Offset to the entry's address.
	/// </summary>
	public struct EntryOffset
	{
		public IndexEntry Entry;
		public ulong Offset;
		public int Ordinal;

		public EntryOffset(IndexEntry entry, ulong offset, int ordinal)
		{
			Entry = entry;
			Offset = offset;
			Ordinal = ordinal;
		}

		public ulong Address
		{
			get
			{
				return Entry.Address + Offset;
			}
		}

		public override string ToString()
		{
			return string.Format("{0}+0x{1:x}", Entry.Name, Offset);
		}
	}

	/// <summary>
	/// Shifts addresses that fall inside sections whose address changed. It sorts all targets by
	/// current address and sweeps them once alongside the deltas, which are sorted by section
	/// start.
	/// </summary>
	private class RelocationApplier
	{
		private List<RelocationDelta> deltas = new List<RelocationDelta>();

		public RelocationApplier(ImageSectionInfo[] original, ImageSectionInfo[] relocated)
		{
			for (int i = 0; i < original.Length; i++)
			{
				// Sections are matched by position, so both arrays must list the same sections in
				// the same order.
				if (original[i].Address != relocated[i].Address)
					deltas.Add(new RelocationDelta(original[i], relocated[i]));
			}

			deltas.Sort((x, y) => x.start.CompareTo(y.start));
		}

		public void Apply(ProcedureInfo[] symbols, DebugSymbolFile[] units, AddressDelta[] auxTables, AddressRange[] ranges)
		{
			if (deltas.Count == 0)
				return;

			var targets = new List<RelocationTarget>();
			if (symbols != null)
			{
				for (int i = 0; i < symbols.Length; i++)
					targets.Add(new RelocationTarget(RelocationTarget.ForSymbol, i));
			}

			if (units != null)
			{
				for (int unitIndex = 0; unitIndex < units.Length; unitIndex++)
				{
					for (int recordIndex = 0; recordIndex < units[unitIndex].EntryCount; recordIndex++)
						targets.Add(new RelocationTarget(unitIndex, recordIndex));
					targets.Add(new RelocationTarget(RelocationTarget.ForUnit, unitIndex));
				}
			}

			if (auxTables != null)
			{
				for (int i = 0; i < auxTables.Length; i++)
					targets.Add(new RelocationTarget(RelocationTarget.ForAuxTable, i));
			}

			if (ranges != null)
			{
				for (int i = 0; i < ranges.Length; i++)
					targets.Add(new RelocationTarget(RelocationTarget.ForRange, i));
			}

			int deltaIndex = 0;
			// Sorting lets one forward pass through the deltas handle every target, because a
			// target's value never goes below the one before it.
			targets.Sort((x, y) => x.GetValue(symbols, units, auxTables, ranges).CompareTo(y.GetValue(symbols, units, auxTables, ranges)));

			foreach (var target in targets)
			{
				ulong value = target.GetValue(symbols, units, auxTables, ranges);
				if (value < deltas[deltaIndex].start)
					continue;

				// Skips sections that end at or below the value. For a section at 0x1000 of length
				// 0x200 moved to 0x5000, 0x1100 becomes 0x5100, while 0x1200 is past its end.
				while (deltaIndex < deltas.Count && value >= deltas[deltaIndex].End)
					deltaIndex++;

				// No later section remains, and every later target has a value at least this
				// large, so the pass ends.
				if (deltaIndex >= deltas.Count)
					return;

				// The value lies in a gap between sections and is left unchanged.
				if (value < deltas[deltaIndex].start)
					continue;

				target.SetValue(symbols, units, auxTables, ranges, value + deltas[deltaIndex].delta);
			}
		}

		private class RelocationDelta
		{
			public readonly ulong start;
			public readonly ulong length;
			public readonly ulong delta;

			public ulong End
			{
				get
				{
					return start + length;
				}
			}

			public RelocationDelta(ImageSectionInfo original, ImageSectionInfo relocated)
			{
				start = original.Address;
				length = original.RawSize;
				// The difference between the new and old address. When a section moves down, the
				// unsigned subtraction wraps, and adding it back still gives the lower address.
				delta = relocated.Address - original.Address;
			}
		}

		/// <summary>
		/// A negative kind selects an array and uses index within it; a kind of zero or more is
		/// itself a unit index, and index is the record within that unit.
		/// </summary>
		private struct RelocationTarget
		{
			private int kind;
			private int index;
			public const int ForSymbol = -1;
			public const int ForAuxTable = -2;
			public const int ForRange = -3;
			public const int ForUnit = -4;

			public RelocationTarget(int kind, int index)
			{
				this.kind = kind;
				this.index = index;
			}

			public ulong GetValue(ProcedureInfo[] symbols, DebugSymbolFile[] units, AddressDelta[] auxTables, AddressRange[] ranges)
			{
				if (kind == ForSymbol)
					return symbols[index].Address;
				if (kind == ForAuxTable)
					return auxTables[index].Address;
				if (kind == ForRange)
					return ranges[index].startAddress;
				if (kind == ForUnit)
					return units[index].CompileUnit.LowAddress;
				return units[kind].GetAddress(index);
			}

			public void SetValue(ProcedureInfo[] symbols, DebugSymbolFile[] units, AddressDelta[] auxTables, AddressRange[] ranges, ulong value)
			{
				if (kind == ForSymbol)
				{
					symbols[index].Address = value;
					return;
				}
				if (kind == ForAuxTable)
				{
					auxTables[index].Address = value;
					return;
				}
				if (kind == ForRange)
				{
					ranges[index].startAddress = value;
					return;
				}
				if (kind == ForUnit)
				{
					units[index].CompileUnit.LowAddress = value;
					return;
				}
				units[kind].SetAddress(index, value);
			}
		}
	}

	/// <summary>
	/// A half-open address span mapped to a position in the entries array. startAddress can be
	/// changed so that relocation can shift it.
	/// </summary>
	public struct AddressRange
	{
		public ulong startAddress;
		public readonly uint length;
		public int entryIndex;

		public bool Contains(ulong address)
		{
			return address >= startAddress && address < startAddress + length;
		}

		public AddressRange(ulong startAddress, uint length, int entryIndex)
		{
			this.startAddress = startAddress;
			this.length = length;
			this.entryIndex = entryIndex;
		}

		public override string ToString()
		{
			return string.Format("0x{0:x8}..0x{1:x8} => #{2}", startAddress, startAddress + length, entryIndex);
		}

		/// <summary>
		/// Writes the start as a difference from the previous range's start, so ranges written in
		/// ascending order store small non-negative values.
		/// </summary>
		public void Write(Stream stream, ref ulong previousAddress)
		{
			IoExtensions.WriteVarInt(stream, (long)(startAddress - previousAddress));
			IoExtensions.WriteVarInt(stream, (long)length);
			IoExtensions.WriteVarInt(stream, (long)entryIndex);
			previousAddress = startAddress;
		}

		/// <summary>
		/// Reads the difference as signed and the length as unsigned, then adds the difference to
		/// the running previous address to recover the absolute start.
		/// </summary>
		public static AddressRange Read(Stream stream, ref ulong previousAddress)
		{
			long delta = BinaryStreamReader.ReadSignedLeb128(stream);
			uint length = (uint)BinaryStreamReader.ReadUnsignedLeb128(stream);
			int entryIndex = (int)BinaryStreamReader.ReadSignedLeb128(stream);
			previousAddress += (ulong)delta;
			return new AddressRange(previousAddress, length, entryIndex);
		}
	}
}
