/*
 * Wraps an ELF context in an index of its sections, symbols and relocations, so callers can look
 * them up by symbol index, name, address or position within a section. The constructor loads the
 * symbols once, groups them by section, and pairs each REL/RELA section with the section named in
 * its Info field. Each Section can then read its own relocation entries and bytes on first use.
 * Symbol maps and sorted arrays are also built on first use and kept. SectionPosition is the usual
 * result: a section plus an offset and a size clamped to the section, from which 32-bit words and
 * zero-terminated strings are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;

public class BinaryImage
{
	/// <summary>
	/// ELF section type values for relocation tables with explicit addends (RELA) and without them
	/// (REL).
	/// </summary>
	const uint SHT_RELA = 4;
	const uint SHT_REL = 9;

	public readonly ElfContext Binary;
	public readonly Section[] Sections;
	public readonly SymbolIndex Symbols;
	/// <summary>
	/// Built on the first FindSymbol call and kept. Keyed by section index and address, it holds
	/// only named symbols whose Kind is not Boolean.
	/// </summary>
	private Dictionary<SymbolKey, ProcedureInfo[]> m_SymbolsByFileOffset;

	/// <summary>
	/// Returns baseSymbol unchanged unless its Kind is Boolean. Otherwise it looks for a symbol in
	/// the same section at baseSymbol.Address + offset; for example, base 0x100 with offset 8 gives
	/// the key (section, 0x108). Names starting with "$" are skipped, and default is returned when
	/// nothing matches.
	/// </summary>
	public ProcedureInfo FindSymbol(ProcedureInfo baseSymbol, uint offset, bool nonZeroSizeOnly = true)
	{
		if (baseSymbol.Kind != ElementKind.Boolean)
			return baseSymbol;

		if (m_SymbolsByFileOffset == null)
			m_SymbolsByFileOffset = Symbols.AllSymbols.Where(s => s.Kind != ElementKind.Boolean && s.Name != null).GroupBy(s => new SymbolKey(s.SectionIndex, s.Address)).ToDictionary(s => s.Key, s => s.ToArray());

		var a = new SymbolKey(baseSymbol.SectionIndex, baseSymbol.Address + offset);
		var sym = m_SymbolsByFileOffset.GetOrDefault(a);

		if (sym == null)
			return default(ProcedureInfo);

		if (!nonZeroSizeOnly)
			return sym.FirstOrDefault(x => !x.Name.StartsWith("$"));

		// Zero-length symbols are also rejected here, so this can return default even when the key
		// has entries.
		return sym.FirstOrDefault(x => !x.Name.StartsWith("$") && x.Length != 0);
	}

	public BinaryImage(ElfContext context, ScopeFlags scope)
	{
		Binary = context;
		List<DecodingHelpers.Section> sections = context.Sections;
		var relocationSections = new Dictionary<int, DecodingHelpers.Section>();
		ProcedureInfo[] symbols = context.LoadSymbols(scope, false);
		// Each Section receives only its own group of symbols; a section without symbols gets
		// null.
		var symbolsBySection = symbols.GroupBy(s => s.SectionIndex).ToDictionary(g => g.Key);

		foreach (var sec in sections)
		{
			// A relocation section's Info field holds the index of the section it patches.
			// Out-of-range indices are ignored, and if two relocation sections name the same
			// target, the later one wins.
			if (sec.Header.Type == SHT_REL || sec.Header.Type == SHT_RELA)
			{
				if (sec.Header.Info < sections.Count)
					relocationSections[(int)sec.Header.Info] = sec;
			}
		}

		Symbols = new SymbolIndex(symbols);
		Sections = sections.ArraySelect(s => new Section(this, s, relocationSections.GetOrDefault(s.Index), symbolsBySection.GetOrDefault(s.Index)));
	}

	public Section[] GetSectionsWithSymbols()
	{
		return Sections.ArrayWhere(x => x.Symbols != null);
	}

	/// <summary>
	/// Looks up the Sections array by position with id, so it relies on sections being listed in
	/// index order.
	/// </summary>
	public Section GetSection(int id)
	{
		return Sections.TryGet(id);
	}

	/// <summary>
	/// Only ABS32 and ABS32_NOI add the addend; every other type resolves to the symbol's own
	/// start. For example, a symbol at section offset 0x20 with addend 4 under ABS32 gives offset
	/// 0x24.
	/// </summary>
	public SectionPosition ResolveRelocation(MemberReference reloc, ulong addend, bool limitToSymbolSize = false)
	{
		var type = (PatchFormats.RelocationWriter.ARMRelocationType)reloc.Type;
		ulong offset = 0;
		if (type == PatchFormats.RelocationWriter.ARMRelocationType.R_ARM_ABS32 || type == PatchFormats.RelocationWriter.ARMRelocationType.R_ARM_ABS32_NOI)
			offset = addend;
		return ResolveSymbol(Symbols.FindByIndex(reloc.SymbolIndex), offset, limitToSymbolSize);
	}

	/// <summary>
	/// Turns the symbol's absolute address into a section-relative offset: section 0x8000, symbol
	/// 0x8010 and extraOffset 4 give 0x14. If the section is not found, it returns a position with
	/// no section.
	/// </summary>
	public SectionPosition ResolveSymbol(ProcedureInfo symbol, ulong extraOffset, bool limitToSymbolSize = false)
	{
		var section = GetSection(symbol.SectionIndex);
		if (section == null)
			return default(SectionPosition);

		ulong offset = symbol.Address - section.Address + extraOffset;
		return new SectionPosition(section, offset, limitToSymbolSize ? symbol.Length : ulong.MaxValue);
	}

	/// <summary>
	/// Linear scan in which the first section whose header contains the address wins.
	/// </summary>
	public SectionPosition FindSectionByAddress(ulong address)
	{
		foreach (var sec in Sections)
			if (sec.Header.ContainsAddress(address))
				return new SectionPosition(sec, address - sec.Address, ulong.MaxValue);
		return default(SectionPosition);
	}

	public class SymbolIndex
	{
		private readonly ProcedureInfo[] m_SymbolsByIndex;
		private readonly Dictionary<int, ProcedureInfo> m_SymbolDictionary;
		private Dictionary<ulong, ProcedureInfo> m_SymbolsByAddress;
		private Dictionary<string, ProcedureInfo> m_SymbolsByName;
		private ProcedureInfo[] m_SortedSymbols;
		private ProcedureInfo[] m_SortedNamedSymbols;

		public IEnumerable<ProcedureInfo> AllSymbols
		{
			get
			{
				IEnumerable<ProcedureInfo> symbols = m_SymbolsByIndex;
				// After construction exactly one of the array and the dictionary is set, so this
				// always yields a sequence.
				return symbols ?? m_SymbolDictionary.Values;
			}
		}

		public SymbolIndex(IEnumerable<ProcedureInfo> symbols)
		{
			if (symbols == null)
			{
				m_SymbolsByIndex = new ProcedureInfo[0];
				return;
			}

			int maxIndex = 0;
			int count = 0;
			foreach (var sym in symbols)
			{
				maxIndex = Math.Max(maxIndex, sym.Index);
				count++;
			}

			// Chooses dense storage when more than half of the index range is used. For example,
			// 60 symbols with max index 100 give 60 > 50, so an array of 101 slots is used; 40
			// symbols would use the dictionary instead. The input is enumerated twice.
			if (count > maxIndex / 2)
			{
				m_SymbolsByIndex = new ProcedureInfo[maxIndex + 1];
				foreach (var sym in symbols)
					m_SymbolsByIndex[sym.Index] = sym;
			}
			else
				m_SymbolDictionary = symbols.ToOverridingDictionary(s => s.Index, null);
		}

		public ProcedureInfo FindByName(string name)
		{
			if (m_SymbolsByName == null)
				m_SymbolsByName = AllSymbols.Where(s => s.Name != null).ToOverridingDictionary(s => s.Name, null);
			return m_SymbolsByName.GetOrDefault(name);
		}

		public ProcedureInfo FindByAddress(ulong address)
		{
			if (m_SymbolsByAddress == null)
				m_SymbolsByAddress = AllSymbols.ToOverridingDictionary(s => s.Address, null);
			return m_SymbolsByAddress.GetOrDefault(address);
		}

		private ProcedureInfo[] GetSortedSymbols(bool namedOnly)
		{
			if (namedOnly)
			{
				if (m_SortedNamedSymbols == null)
					m_SortedNamedSymbols = AllSymbols.Where(s => s.Length > 0 && s.Name != null).OrderBy(s => s.Address).ToArray();
				return m_SortedNamedSymbols;
			}

			if (m_SortedSymbols == null)
				m_SortedSymbols = AllSymbols.OrderBy(s => s.Address).ToArray();
			return m_SortedSymbols;
		}

		public ProcedureInfo FindContaining(ulong address, bool namedOnly = false)
		{
			var symbols = GetSortedSymbols(namedOnly);
			// An exact address match returns any one of the symbols at that address. Otherwise
			// ~index is the insertion point, and only the nearest preceding symbol is tested. For
			// example, with symbols at 0x100 (length 0x20) and 0x200, address 0x110 gives
			// insertion point 1, so 0x100 is checked.
			int index = Array.BinarySearch(symbols, new ProcedureInfo { Address = address }, AddressComparer.Instance);
			if (index >= 0)
				return symbols[index];

			index = ~index;
			if (index > 0 && index <= symbols.Length)
			{
				var candidate = symbols[index - 1];
				if (candidate.Contains(address))
					return candidate;
			}

			return default(ProcedureInfo);
		}

		public ProcedureInfo FindByIndex(int index)
		{
			if (m_SymbolsByIndex != null)
				return m_SymbolsByIndex.TryGet(index);
			return m_SymbolDictionary.GetOrDefault(index);
		}

		private class AddressComparer : IComparer<ProcedureInfo>
		{
			public static readonly AddressComparer Instance = new AddressComparer();

			public int Compare(ProcedureInfo x, ProcedureInfo y)
			{
				return x.Address.CompareTo(y.Address);
			}
		}
	}

	/// <summary>
	/// Used as a GroupBy and dictionary key, so equality comes from the default field-by-field
	/// struct comparison.
	/// </summary>
	private struct SymbolKey
	{
		public readonly int SectionId;
		public readonly ulong Offset;

		public SymbolKey(int sectionId, ulong offset)
		{
			SectionId = sectionId;
			Offset = offset;
		}

		public override string ToString()
		{
			return $"(#{SectionId}, 0x{Offset:x8})";
		}
	}

	public class Section
	{
		public readonly DecodingHelpers.Section Header;
		public readonly DecodingHelpers.Section SymbolHeader;
		public readonly SymbolIndex SymbolIndex;
		public readonly BinaryImage Owner;

		/// <summary>
		/// Makes the relocation read happen only once per Section, even when it yields an empty
		/// array.
		/// </summary>
		bool m_ProcessedInstructions;
		MemberReference[] m_SectionInstructions;
		byte[] m_CachedSectionData;
		Dictionary<ulong, MemberReference> m_InstructionsByOffset;

		public ulong Address => Header.Header.Address;
		public string Name => Header.Name;

		public override string ToString()
		{
			return $"{Name} [#{Header.Index}]";
		}

		public Section(BinaryImage owner, DecodingHelpers.Section header, DecodingHelpers.Section symbolHeader, IEnumerable<ProcedureInfo> symbols)
		{
			Owner = owner;
			Header = header;
			SymbolHeader = symbolHeader;
			SymbolIndex = new SymbolIndex(symbols);
		}

		/// <summary>
		/// Relocation entries from the paired relocation section; null when the section has no such
		/// pairing.
		/// </summary>
		public MemberReference[] Symbols
		{
			get
			{
				if (!m_ProcessedInstructions && SymbolHeader != null)
				{
					m_ProcessedInstructions = true;
					m_SectionInstructions = Owner.Binary.ReadRelocations(SymbolHeader).ToArray();
				}
				return m_SectionInstructions;
			}
		}

		/// <summary>
		/// The section bytes are resolved once and cached for every later read through
		/// SectionPosition.
		/// </summary>
		public byte[] Data => m_CachedSectionData ?? (m_CachedSectionData = Owner.Binary.ResolveData(Header, true));

		public IEnumerable<MemberReference> GetSymbolsContaining(ProcedureInfo symbol)
		{
			// Relocation addresses are section-relative, so the section base is added before
			// testing against the symbol's absolute range.
			return Symbols?.Where(r => symbol.Contains(r.Address + Address)) ?? new MemberReference[0];
		}

		public bool TryGetSymbol(ulong offset, out MemberReference reloc)
		{
			// The offset map is built once on first use; with no relocations it stays null and
			// every lookup fails.
			if (m_InstructionsByOffset == null && Symbols != null)
				m_InstructionsByOffset = Symbols.ToOverridingDictionary(r => r.Address, null);

			if (m_InstructionsByOffset == null)
			{
				reloc = default(MemberReference);
				return false;
			}

			return m_InstructionsByOffset.TryGetValue(offset, out reloc);
		}

		public SectionPosition GetPosition(ProcedureInfo symbol)
		{
			return new SectionPosition(this, symbol.Address - Address, symbol.Length);
		}

		public SectionPosition CreatePosition(ulong offset, ulong size)
		{
			return new SectionPosition(this, offset, size);
		}
	}

	public struct SectionPosition
	{
		public readonly Section Section;
		public readonly ulong Offset;
		public readonly ulong Size;

		public bool HasSection => Section != null;

		public SectionPosition(Section section, ulong offset, ulong size)
		{
			Section = section;
			// Offset is capped at the section size and Size at the bytes left: a 0x100-byte
			// section with offset 0xF0 and size 0x40 gives Size 0x10. The section must be
			// non-null; callers use default instead when there is none.
			Offset = Math.Min(offset, section.Header.Header.Size);
			Size = Math.Min(size, Section.Header.Header.Size - Offset);
		}

		public static SectionPosition operator +(SectionPosition position, uint delta)
		{
			if (!position.HasSection)
				return position;
			// Advances the start and shrinks the size by delta, then clamps again through the
			// constructor.
			return new SectionPosition(position.Section, position.Offset + delta, position.Size - delta);
		}

		public override string ToString()
		{
			return $"{Section?.Name} + 0x{Offset:x}";
		}

		/// <summary>
		/// Bounds-checks against the cached data length rather than Size. The position &lt; offset
		/// test catches integer wrap when adding. The caller's offset advances only on success, and
		/// the relocation is looked up at the section-relative position.
		/// </summary>
		private ByteSpan TryGetSpan(ref int offset, int size, bool lookupRelocation, out MemberReference relocation)
		{
			relocation = default(MemberReference);
			int position = (int)Offset + offset;
			if (Section == null || offset < 0 || position < 0 || position < offset)
				return default(ByteSpan);

			byte[] data = Section.Data;
			if (position > data.Length || position + size > data.Length)
				return default(ByteSpan);

			offset += size;
			if (lookupRelocation && !Section.TryGetSymbol((ulong)position, out relocation))
				relocation = default(MemberReference);

			return new ByteSpan { Bytes = data, Start = position };
		}

		public bool TryReadUInt32(ref int offset, out uint value, out MemberReference relocation)
		{
			var span = TryGetSpan(ref offset, 4, true, out relocation);
			if (span.Bytes == null)
			{
				value = 0;
				return false;
			}

			// BitConverter reads in the machine's byte order.
			value = BitConverter.ToUInt32(span.Bytes, span.Start);
			return true;
		}

		public bool TryReadUInt32(int offset, out uint value)
		{
			MemberReference relocation;
			return TryReadUInt32(ref offset, out value, out relocation);
		}

		public string ReadString(int offset = 0, Encoding encoding = null)
		{
			byte[] data = Section?.Data;
			if (data == null)
				return null;

			int start = (int)Offset + offset;
			int end = start;
			// Scans up to and including the first zero byte or the end of the data; the included
			// terminator is trimmed afterwards. Size does not limit the scan.
			while (end < data.Length && data[end++] != 0)
			{
			}

			return (encoding ?? Encoding.UTF8).GetString(data, start, end - start).TrimEnd('\0');
		}

		public bool SameLocation(SectionPosition other)
		{
			// Sections are compared by reference, so only positions taken from the same
			// BinaryImage can match.
			return ReferenceEquals(Section, other.Section) && Offset == other.Offset;
		}

		private struct ByteSpan
		{
			public byte[] Bytes;
			public int Start;
		}
	}
}
