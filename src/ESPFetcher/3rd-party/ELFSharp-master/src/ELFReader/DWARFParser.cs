/*
 * Decodes DWARF compilation units from a .debug_info stream. ReadHeader parses one unit header and
 * leaves the stream at the next unit. Walk runs through a unit's entries and lets an IEntryVisitor
 * decide, per tag, which entries are decoded and how deep to descend, while UnitReader decodes
 * single entries at arbitrary positions. All attribute decoding goes through ReadAttribute, which
 * picks a width and attribute class from the form and builds an Attribute2 subclass, or only
 * advances the stream when the value is ignored. DebugInfoEntry wraps a decoded entry as an
 * attribute dictionary and can walk what follows it through its owning UnitReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using MeldeTia.Tools;
using ZalmeZa.ELFParser;
using ZalmeZa.ELFParser.DwarfConstants;

public partial class UnitHeader
{
	/// <summary>
	/// Stream position just past the header, where the first debugging entry of the unit begins;
	/// Walk starts here unless told otherwise.
	/// </summary>
	public readonly ulong FirstEntryOffset;
	/// <summary>
	/// Stream position of the unit's length field; unit-relative references are relocated by this
	/// value, and UnitReader.ReadEntryAfter measures its skip from it.
	/// </summary>
	public readonly ulong Offset;
	/// <summary>
	/// Position right after the unit's last byte; Walk stops when the stream reaches it.
	/// </summary>
	private readonly ulong NextCompilationUnitOffset;
	public readonly ushort Version;
	/// <summary>
	/// Set from the caller's swap flag, so it means "reverse multi-byte values" rather than the
	/// target's byte order as such.
	/// </summary>
	public readonly bool IsBigEndian;
	/// <summary>
	/// True when the unit length used the 0xffffffff escape, which makes section offsets 8 bytes
	/// wide instead of 4.
	/// </summary>
	public readonly bool Is64Bit;
	public readonly ulong AbbrevOffset;
	public readonly byte AddressSize;
	/// <summary>
	/// Width of section offsets (strp, sec_offset, ref_addr) in this unit: 8 for 64-bit DWARF,
	/// otherwise 4.
	/// </summary>
	int ScalarSize => Is64Bit ? 8 : 4;
	public UnitHeader(ulong offset, ulong firstEntryOffset, ulong nextCompilationUnitOffset, bool is64Bit, ulong abbrevOffset, byte addressSize, ushort version, bool isBigEndian)
	{
		Offset = offset;
		FirstEntryOffset = firstEntryOffset;
		NextCompilationUnitOffset = nextCompilationUnitOffset;
		Is64Bit = is64Bit;
		AbbrevOffset = abbrevOffset;
		AddressSize = addressSize;
		Version = version;
		IsBigEndian = isBigEndian;
	}
	/// <summary>
	/// Reads a section offset of 4 or 8 bytes, reversing it when swap is set, and throws an
	/// IOException naming whatThisIs on a short read.
	/// </summary>
	public static ulong ReadOffset(DecodingHelpers.DwarfStreamReader reader, byte[] scratchBuffer, bool is64BitDwarf, bool swap, string whatThisIs)
	{
		if (is64BitDwarf)
		{
			if (reader.Read(scratchBuffer, 0, 8) != 8)
				throw new IOException("Cannot read DWARF " + whatThisIs);
			EndianConverter.ReverseArrayIfNeeded(swap, scratchBuffer, 0, 8);
			return BitConverter.ToUInt64(scratchBuffer, 0);
		}

		if (reader.Read(scratchBuffer, 0, 4) != 4)
			throw new IOException("Cannot read DWARF " + whatThisIs);
		EndianConverter.ReverseArrayIfNeeded(swap, scratchBuffer, 0, 4);
		return BitConverter.ToUInt32(scratchBuffer, 0);
	}

	/// <summary>
	/// Parses the header at the current position and then seeks to the next unit, so repeated calls
	/// step through the section. Example: a 32-bit unit at 0 with length 0x100 has its length at
	/// bytes 0..3, and the next unit starts at 4 + 0x100 = 0x104.
	/// </summary>
	public static UnitHeader ReadHeader(DecodingHelpers.DwarfStreamReader infoReader, bool needSwap)
	{
		var scratchBuffer = new byte[8];
		long unitStart = infoReader.Position;
		long nextCompilationUnitOffset = 0;
		if (infoReader.Read(scratchBuffer, 0, 4) != 4)
			throw new IOException("Cannot read DWARF compilation unit length");
		EndianConverter.ReverseArrayIfNeeded(needSwap, scratchBuffer, 0, sizeof(uint));
		long unitLength = BitConverter.ToUInt32(scratchBuffer, 0);
		bool is64BitDwarf = false;
		// A 32-bit length of 0xffffffff is the escape for 64-bit DWARF; the real length follows as
		// 8 bytes. For such a unit at 0 the next unit starts at 12 + length.
		if (unitLength == 0xffffffff)
		{
			//64-bit DWARF, good luck
			if (infoReader.Read(scratchBuffer, 0, 8) != 8)
				throw new IOException("Cannot read DWARF compilation unit length");
			EndianConverter.ReverseArrayIfNeeded(needSwap, scratchBuffer, 0, 8);
			unitLength = BitConverter.ToInt64(scratchBuffer, 0);
			is64BitDwarf = true;
		}
		// The length counts the bytes after the length field, so the end is measured from the
		// current position rather than from unitStart.
		nextCompilationUnitOffset = infoReader.Position + unitLength;
		if (infoReader.Read(scratchBuffer, 0, 2) != 2)
			throw new IOException("Cannot read DWARF compilation unit version");
		EndianConverter.ReverseArrayIfNeeded(needSwap, scratchBuffer, 0, 2);
		var compilationUnitVersion = BitConverter.ToUInt16(scratchBuffer, 0);

		ulong abbreviationTableOffset;
		byte addressSize;

		// From version 5 on, a unit-type byte comes first and the address size precedes the
		// abbreviation offset; earlier versions store the abbreviation offset first.
		if (compilationUnitVersion >= 5)    //http://dwarfstd.org/languages-v5.php#Changes
		{
			// Skips the unit-type byte; its value is not kept.
			infoReader.ReadByte();
			addressSize = (byte)infoReader.ReadByte();
			abbreviationTableOffset = ReadOffset(infoReader, scratchBuffer, is64BitDwarf, needSwap, "abbreviation table offset");
		}
		else
		{
			abbreviationTableOffset = ReadOffset(infoReader, scratchBuffer, is64BitDwarf, needSwap, "abbreviation table offset");
			addressSize = (byte)infoReader.ReadByte();
		}
		// Only 2-, 4- and 8-byte addresses are accepted, because DW_FORM_addr values are decoded
		// by ProcessScalarValue, which handles only these fixed sizes.
		if (addressSize != 4 && addressSize != 2 && addressSize != 8)
			throw new Exception(string.Format("Unsupported DWARF address size ({0}) @{1}+{2}", addressSize, infoReader, unitStart));
		var startOfEntries = (ulong)infoReader.Position;
		// Leaves the stream at the next unit so ReadAllHeaders can loop; callers that want the
		// entries must reposition to FirstEntryOffset.
		infoReader.Position = nextCompilationUnitOffset;
		return new UnitHeader((ulong)unitStart, startOfEntries, (ulong)nextCompilationUnitOffset, is64BitDwarf, abbreviationTableOffset, addressSize, compilationUnitVersion, needSwap);
	}
	/// <summary>
	/// Reads headers back to back until the stream ends; each ReadHeader call moves the stream to
	/// the following unit, so the result is in section order.
	/// </summary>
	public static UnitHeader[] ReadAllHeaders(DecodingHelpers.DwarfStreamReader infoReader, bool needSwap)
	{
		var List = new List<UnitHeader>();
		while (!infoReader.IsEof)
			List.Add(ReadHeader(infoReader, needSwap));
		return List.ToArray();
	}
	/// <summary>
	/// A prefix size of 0 means the length is a ULEB128 value (DW_FORM_block and exprloc); 1, 2 and
	/// 4 are fixed-width lengths. Any other size throws.
	/// </summary>
	private static uint ReadBlockSizeForPrefixSize(DecodingHelpers.DwarfStreamReader infoReader, int prefixSize, byte[] scratchBuffer)
	{
		if (prefixSize == 0)
			return infoReader.ReadLEB128U32();

		if (prefixSize == 1)
			return (uint)(infoReader.ReadByte() & 0xff);

		if (prefixSize == 2)
		{
			if (infoReader.Read(scratchBuffer, 0, 2) != 2)
				throw new IOException("Cannot read DWARF block size from the ELF file");
			// Multi-byte lengths are swapped using the reader's own swap flag rather than the
			// header's.
			EndianConverter.ReverseArrayIfNeeded(infoReader.NeedSwap, scratchBuffer, 0, 2);
			return BitConverter.ToUInt16(scratchBuffer, 0);
		}

		if (prefixSize == 4)
		{
			if (infoReader.Read(scratchBuffer, 0, 4) != 4)
				throw new IOException("Cannot read DWARF block size from the ELF file");
			EndianConverter.ReverseArrayIfNeeded(infoReader.NeedSwap, scratchBuffer, 0, 4);
			return BitConverter.ToUInt32(scratchBuffer, 0);
		}

		throw new Exception("Invalid prefix size: " + prefixSize);
	}
	private ulong ReadBlockSize(DecodingHelpers.DwarfStreamReader infoReader, int prefixSize, byte[] scratchBuffer)
	{
		if (prefixSize == 8)
		{
			if (infoReader.Read(scratchBuffer, 0, 8) != 8)
				throw new IOException("Cannot read DWARF block size from the ELF file");
			EndianConverter.ReverseArrayIfNeeded(infoReader.NeedSwap, scratchBuffer, 0, 8);
			return BitConverter.ToUInt64(scratchBuffer, 0);
		}

		return ReadBlockSizeForPrefixSize(infoReader, prefixSize, scratchBuffer);
	}
	/// <summary>
	/// When ignore is set the block is skipped by seeking past blockSize bytes and null is
	/// returned, so callers must treat null as "not decoded".
	/// </summary>
	static byte[] ReadBlockData(DecodingHelpers.DwarfStreamReader infoReader, uint blockSize, bool ignore)
	{
		if(ignore)
		{
			infoReader.Seek(blockSize, SeekOrigin.Current);
			return null;
		}

		var Result = new byte[(int)blockSize];
		if (infoReader.Read(Result, 0, (int)blockSize) != blockSize)
			throw new IOException("Cannot read DWARF block data of size " + blockSize + " from the ELF file");

		return Result;
	}

	/// <summary>
	/// Reads one scalar of attributeValueSize bytes, where 0 means LEB128. Reference-class values
	/// become RelocatedAttribute with the unit offset as base; unsigned 4- or 8-byte DW_AT_ranges
	/// values become RangeAttribute; everything else becomes ValueAttribute of the matching width
	/// and signedness. With ignore set, the bytes are consumed and null is returned.
	/// </summary>
	private RawEntry.Attribute2 ProcessScalarValue(DecodingHelpers.DwarfStreamReader infoReader, dwarf_attribute attribute, int attributeValueSize, byte[] scratchBuffer, bool isSigned, bool ignore, RawEntry.Attribute2.AttributeClass attributeClass = RawEntry.Attribute2.AttributeClass.Constant)
	{
		if (attributeValueSize == 0)
		{
			if (isSigned)
			{
				// LEB128 has no fixed width, so it must be read in full even when ignoring; the
				// check on ignore only comes after the read.
				var val = (int)infoReader.ReadLEB128S32();
				if (ignore) return null;
				if (attributeClass == RawEntry.Attribute2.AttributeClass.Reference)
					return new RawEntry.Attribute2.RelocatedAttribute<int>(attribute, val, attributeClass, Offset);
				else
					return new RawEntry.Attribute2.ValueAttribute<int>(attribute, val, attributeClass);
			}
			else
			{
				var val = infoReader.ReadLEB128U32();
				if (ignore) return null;
				if (attributeClass == RawEntry.Attribute2.AttributeClass.Reference)
					return new RawEntry.Attribute2.RelocatedAttribute<uint>(attribute, val, attributeClass, Offset);
				else
					return new RawEntry.Attribute2.ValueAttribute<uint>(attribute, val, attributeClass);
			}
		}
		// Recorded before reading so a RangeAttribute can report where its raw bytes sit in the
		// stream.
		int attributeValueStartOffset = (int)infoReader.Position;
		if (infoReader.Read(scratchBuffer, 0, attributeValueSize) != attributeValueSize)
			throw new IOException("Cannot read a DW_FORM_addr entry from the ELF file");
		
		if(ignore)
			return null;
		
		// A single byte has no order to swap.
		if (attributeValueSize > 1)
			EndianConverter.ReverseArrayIfNeeded(IsBigEndian, scratchBuffer, 0, attributeValueSize);

		switch (attributeValueSize)
		{
			case 1:
				if (attributeClass == RawEntry.Attribute2.AttributeClass.Reference)
				{
					if (isSigned)
						return new RawEntry.Attribute2.RelocatedAttribute<sbyte>(attribute, (sbyte)scratchBuffer[0], attributeClass, Offset);
					else
						return new RawEntry.Attribute2.RelocatedAttribute<byte>(attribute, scratchBuffer[0], attributeClass, Offset);
				}

				if (isSigned)
					return new RawEntry.Attribute2.ValueAttribute<sbyte>(attribute, (sbyte)scratchBuffer[0], attributeClass);
				else
					return new RawEntry.Attribute2.ValueAttribute<byte>(attribute, scratchBuffer[0], attributeClass);
			case 2:
				if (attributeClass == RawEntry.Attribute2.AttributeClass.Reference)
				{
					if (isSigned)
						return new RawEntry.Attribute2.RelocatedAttribute<short>(attribute, BitConverter.ToInt16(scratchBuffer, 0), attributeClass, Offset);
					else
						return new RawEntry.Attribute2.RelocatedAttribute<ushort>(attribute, BitConverter.ToUInt16(scratchBuffer, 0), attributeClass, Offset);
				}

				if (isSigned)
					return new RawEntry.Attribute2.ValueAttribute<short>(attribute, BitConverter.ToInt16(scratchBuffer, 0), attributeClass);
				else
					return new RawEntry.Attribute2.ValueAttribute<ushort>(attribute, BitConverter.ToUInt16(scratchBuffer, 0), attributeClass);
			case 4:
				if (attributeClass == RawEntry.Attribute2.AttributeClass.Reference)
				{
					if (isSigned)
						return new RawEntry.Attribute2.RelocatedAttribute<int>(attribute, BitConverter.ToInt32(scratchBuffer, 0), attributeClass, Offset);
					else
						return new RawEntry.Attribute2.RelocatedAttribute<uint>(attribute, BitConverter.ToUInt32(scratchBuffer, 0), attributeClass, Offset);
				}

				if (isSigned)
					return new RawEntry.Attribute2.ValueAttribute<int>(attribute, BitConverter.ToInt32(scratchBuffer, 0), attributeClass);
				else if (attribute == dwarf_attribute.DW_AT_ranges)
					return new RawEntry.Attribute2.RangeAttribute<uint>(attribute, BitConverter.ToUInt32(scratchBuffer, 0), attributeClass, attributeValueSize, attributeValueStartOffset);
				else
					return new RawEntry.Attribute2.ValueAttribute<uint>(attribute, BitConverter.ToUInt32(scratchBuffer, 0), attributeClass);
			case 8:
				if (attributeClass == RawEntry.Attribute2.AttributeClass.Reference)
				{
					if (isSigned)
						return new RawEntry.Attribute2.RelocatedAttribute<long>(attribute, BitConverter.ToInt64(scratchBuffer, 0), attributeClass, Offset);
					else
						return new RawEntry.Attribute2.RelocatedAttribute<ulong>(attribute, BitConverter.ToUInt64(scratchBuffer, 0), attributeClass, Offset);
				}

				if (isSigned)
					return new RawEntry.Attribute2.ValueAttribute<long>(attribute, BitConverter.ToInt64(scratchBuffer, 0), attributeClass);
				else if (attribute == dwarf_attribute.DW_AT_ranges)
					return new RawEntry.Attribute2.RangeAttribute<ulong>(attribute, BitConverter.ToUInt64(scratchBuffer, 0), attributeClass, attributeValueSize, attributeValueStartOffset);
				else
					return new RawEntry.Attribute2.ValueAttribute<ulong>(attribute, BitConverter.ToUInt64(scratchBuffer, 0), attributeClass);
			default:
				throw new Exception("Unsupported DWARF scalar size: " + AddressSize);
		}
	}
	/// <summary>
	/// Decodes or skips one attribute value according to form, always leaving the stream just past
	/// it. Forms with no stored bytes (flag_present, implicit_const) read nothing.
	/// </summary>
	internal RawEntry.Attribute2 ReadAttribute(DecodingHelpers.DwarfStreamReader infoReader, AbbreviationTable.AttributeSpec spec, dwarf_form form, byte[] scratchBuffer, bool ignore)
	{
		switch (form)
		{
			case dwarf_form.DW_FORM_addr:
				// Address values use the unit's AddressSize and are not relocated.
				return ProcessScalarValue(infoReader, spec.Attribute, AddressSize, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Constant);
			case dwarf_form.DW_FORM_strp:
			case dwarf_form.DW_FORM_line_strp:
				// String offsets point into .debug_str or, for line_strp, .debug_line_str, and are
				// ScalarSize bytes wide.
				if (infoReader.Read(scratchBuffer, 0, ScalarSize) != ScalarSize)
					throw new IOException("Cannot read a DW_FORM_strp offset from the ELF file");
				if (ignore)
					return null;
				if (IsBigEndian)
					Array.Reverse(scratchBuffer, 0, ScalarSize);
				// The string itself is fetched later by StringReferenceAttribute.GetString through
				// an ElfContext.
				return new RawEntry.Attribute2.StringReferenceAttribute(spec.Attribute, Is64Bit ? BitConverter.ToUInt64(scratchBuffer, 0) : BitConverter.ToUInt32(scratchBuffer, 0), form == dwarf_form.DW_FORM_line_strp);
			// The number passed to Create is the width of the length prefix; 0 makes the length a
			// ULEB128.
			case dwarf_form.DW_FORM_block1:
				return RawEntry.Attribute2.BlockAttribute.Create(spec.Attribute, infoReader, 1, scratchBuffer, ignore, false);
			case dwarf_form.DW_FORM_block2:
				return RawEntry.Attribute2.BlockAttribute.Create(spec.Attribute, infoReader, 2, scratchBuffer, ignore, false);
			case dwarf_form.DW_FORM_block4:
				return RawEntry.Attribute2.BlockAttribute.Create(spec.Attribute, infoReader, 4, scratchBuffer, ignore, false);
			case dwarf_form.DW_FORM_block:
				return RawEntry.Attribute2.BlockAttribute.Create(spec.Attribute, infoReader, 0, scratchBuffer, ignore, false);
			case dwarf_form.DW_FORM_exprloc:
				// Same layout as DW_FORM_block, but the attribute is marked as a location
				// expression.
				return RawEntry.Attribute2.BlockAttribute.Create(spec.Attribute, infoReader, 0, scratchBuffer, ignore, true);
			case dwarf_form.DW_FORM_data1:
				return ProcessScalarValue(infoReader, spec.Attribute, 1, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Constant);
			case dwarf_form.DW_FORM_data2:
				return ProcessScalarValue(infoReader, spec.Attribute, 2, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Constant);
			case dwarf_form.DW_FORM_data4:
				return ProcessScalarValue(infoReader, spec.Attribute, 4, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Constant);
			case dwarf_form.DW_FORM_data8:
				return ProcessScalarValue(infoReader, spec.Attribute, 8, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Constant);
			case dwarf_form.DW_FORM_sdata:
				return ProcessScalarValue(infoReader, spec.Attribute, 0, scratchBuffer, true, ignore, RawEntry.Attribute2.AttributeClass.Constant);
			case dwarf_form.DW_FORM_udata:
				return ProcessScalarValue(infoReader, spec.Attribute, 0, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Constant);
			case dwarf_form.DW_FORM_ref1:
				// ref forms hold offsets relative to the unit start; the Reference class makes
				// them RelocatedAttribute so GetNumericValue returns a section position. Example:
				// ref4 value 0x2a in a unit at 0x1000 gives 0x102a.
				return ProcessScalarValue(infoReader, spec.Attribute, 1, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Reference);
			case dwarf_form.DW_FORM_ref2:
				return ProcessScalarValue(infoReader, spec.Attribute, 2, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Reference);
			case dwarf_form.DW_FORM_ref4:
				return ProcessScalarValue(infoReader, spec.Attribute, 4, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Reference);
			case dwarf_form.DW_FORM_ref8:
				return ProcessScalarValue(infoReader, spec.Attribute, 8, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Reference);
			case dwarf_form.DW_FORM_ref_udata:
				return ProcessScalarValue(infoReader, spec.Attribute, 0, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Reference);
			case dwarf_form.DW_FORM_ref_addr:
				//Pointer to an entry that is not in our unit, so it is absolute.
				return ProcessScalarValue(infoReader, spec.Attribute, ScalarSize, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Address);
			case dwarf_form.DW_FORM_string:
				if (ignore)
				{
					infoReader.ReadString();	//We do not know the length of the string, so we cannot skip the chars and have to read them even when ignoring the value
					return null;
				}
					
				return new RawEntry.Attribute2.InlineStringAttribute(spec.Attribute, infoReader.ReadString());
			case dwarf_form.DW_FORM_sec_offset:
				// Section offsets share the unit's offset width: 4 bytes, or 8 in 64-bit DWARF.
				return ProcessScalarValue(infoReader, spec.Attribute, ScalarSize, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.SectionOffset);
			case dwarf_form.DW_FORM_flag:
				if (ignore)
				{
					infoReader.Seek(1, SeekOrigin.Current);
					return null;
				}
					
				// A stored flag is one byte; any non-zero value counts as true.
				return new RawEntry.Attribute2.FlagAttribute(spec.Attribute, infoReader.ReadByte() != 0);
			case dwarf_form.DW_FORM_flag_present:
				// flag_present stores no byte; its mere presence means true.
				if (ignore) return null;
				return new RawEntry.Attribute2.FlagAttribute(spec.Attribute, true);
			case dwarf_form.DW_FORM_ref_sig8:
				// An 8-byte type signature, kept unrelocated with the Signature class.
				return ProcessScalarValue(infoReader, spec.Attribute, 8, scratchBuffer, false, ignore, RawEntry.Attribute2.AttributeClass.Signature);
			case dwarf_form.DW_FORM_implicit_const:
				// The value lives in the abbreviation spec, not in .debug_info, so no bytes are
				// read and the ignore flag has no effect here.
				return new RawEntry.Attribute2.ValueAttribute<long>(spec.Attribute, spec.ImplicitConst, RawEntry.Attribute2.AttributeClass.ImplicitConst);
			default:
				throw new Exception("Unsupported DWARF attribute form: " + spec.Form);
		}
	}

	public enum EntryFlags
	{
		/// <summary>
		/// Flags a visitor returns from GetTagFlags to steer Walk.
		/// </summary>
		None = 0,
		/// <summary>
		/// Lifts the depth limit, so the entry's descendants are also offered to the visitor.
		/// </summary>
		ResetDepth = 1,
		/// <summary>
		/// As Walk reads it, an entry carrying this flag is the one that gets decoded and passed to
		/// OnEntry; without it the entry's attributes are only skipped.
		/// </summary>
		Hidden = 2,
		/// <summary>
		/// Makes Walk finish the current entry and then end the loop.
		/// </summary>
		Stop = 4,
	}

	public interface IEntryVisitor
	{
		/// <summary>
		/// Consulted before the entry's attributes are read, so its answer decides whether they are
		/// decoded at all.
		/// </summary>
		EntryFlags GetTagFlags(dwarf_tag tag);
		/// <summary>
		/// The returned node becomes the parent passed for this entry's children; it may be null.
		/// </summary>
		IDebugNode OnEntry(long offset, long topLevelOffset, RawEntry entry, IDebugNode parent);
	}

	/// <summary>
	/// Lets a caller find the raw bytes of a decoded value: its width and the stream position where
	/// it started.
	/// </summary>
	public interface IStreamLocated
	{
		int ByteSize { get; }
		int StreamPosition { get; }
	}

	/// <summary>
	/// Maps two caller options to EntryFlags: tracking children adds Hidden, which Walk treats as
	/// "decode this entry", and lifting the depth limit adds ResetDepth.
	/// </summary>
	public static EntryFlags GetEntryFlags(bool mustTrackChildren, bool noDepthLimit)
	{
		var Result = EntryFlags.None;
		if (mustTrackChildren)
			Result |= EntryFlags.Hidden;

		if (noDepthLimit)
			Result |= EntryFlags.ResetDepth;

		return Result;
	}
	/// <summary>
	/// Visits entries in stream order until the unit ends, a Stop flag is seen, or, when a start
	/// position is given, the null entry that closes the starting level is reached. maxPosition is
	/// used as the starting position; DebugInfoEntry.WalkFrom passes an entry's EndOffset so the
	/// walk begins right after that entry.
	/// </summary>
	public void Walk(DecodingHelpers.DwarfStreamReader infoReader, AbbreviationTable abbreviations, IEntryVisitor handler, long? maxPosition = null)
	{
		// Reused for every entry; cleared before each one and copied into the RawEntry.
		var actions = new List<RawEntry.Attribute2>();
		var buffer = new byte[8];
		infoReader.Position = maxPosition ?? (long)FirstEntryOffset;
		// One slot per open level of children; slots can be null when the parent was not decoded,
		// and they are still needed to keep the depth correct.
		var depthTracker = new Stack<IDebugNode>();
		// Entries at this depth or deeper are skipped without asking the visitor.
		int maxDepth = int.MaxValue;
		// Offset of the most recent entry at depth zero, handed to the visitor as the top-level
		// offset.
		long depthZeroStartAddress = -1;
		bool stopCompilationUnit = false;
		while ((ulong)infoReader.Position < NextCompilationUnitOffset && !stopCompilationUnit)
		{
			var tagStartPosition = infoReader.Position;
			var code = infoReader.ReadLEB128U32();
			// A zero code closes the current list of children. At depth zero with an explicit
			// start position, it ends the walk, because the walk then covers only the level it
			// started on.
			if (code == 0)
			{
				if (depthTracker.Count > 0)
					depthTracker.Pop();
				else if (maxPosition.HasValue)
					return;
			}
			else
			{
				if (depthTracker.Count == 0)
					depthZeroStartAddress = tagStartPosition;

				// The abbreviation gives the tag, the child flag and the attribute forms; the
				// attribute values follow in the stream in that order.
				var abbrev = abbreviations.GetAbbrev(code);
				actions.Clear();
				bool ignore;
				if (depthTracker.Count >= maxDepth)
					ignore = true;
				else
				{
					var action = handler.GetTagFlags(abbrev.Tag);
					ignore = (action & EntryFlags.Hidden) == 0;
					// Without ResetDepth, the limit becomes one below this entry, so its children
					// are skipped. Example: a top-level entry at depth 0 sets maxDepth to 1,
					// children at depth 1 are ignored, and the next sibling at depth 0 is asked
					// again and may reset the limit.
					if ((action & EntryFlags.ResetDepth) != 0)
						maxDepth = int.MaxValue;
					else
						maxDepth = depthTracker.Count + 1;

					if ((action & EntryFlags.Stop) != 0)
						stopCompilationUnit = true;
				}

				// Attributes are always read, even when ignored, because the stream must be
				// advanced past them to reach the next entry.
				foreach (var cmd in abbrev.Attributes)
				{
					var attributeForm = cmd.Form;
					// With DW_FORM_indirect, the real form is stored as a ULEB128 right before the
					// value.
					if (attributeForm == dwarf_form.DW_FORM_indirect)
						attributeForm = (dwarf_form)(ushort)infoReader.ReadLEB128U32();

					var val = ReadAttribute(infoReader, cmd, attributeForm, buffer, ignore);
					if (!ignore)
						actions.Add(val);
				}

				IDebugNode node = null;
				if (!ignore)
				{
					var raw = new RawEntry(abbrev.Tag, actions.ToArray(), abbrev.HasChildren, tagStartPosition, infoReader.Position);
					// The parent is the node returned for the innermost enclosing entry, or null
					// at depth zero.
					node = handler.OnEntry(tagStartPosition, depthZeroStartAddress, raw, depthTracker.Count == 0 ? null : depthTracker.Peek());
				}
				// Pushed even when the entry was ignored (node is null), so the matching zero code
				// later pops the right level.
				if (abbrev.HasChildren)
					depthTracker.Push(node);
			}
		}
	}

	public partial class RawEntry
	{
		/// <summary>
		/// Undecoded form of one debugging entry as produced by Walk.
		/// </summary>
		public readonly dwarf_tag Tag;
		public readonly Attribute2[] Attributes;
		public readonly bool HasChildren;
		/// <summary>
		/// Offset is where the abbreviation code starts; EndOffset is the position after the last
		/// attribute, where the children or the next sibling begin.
		/// </summary>
		public readonly long Offset, EndOffset;

		public RawEntry(dwarf_tag tag, Attribute2[] attribs, bool hasChildren, long offset, long endOffset)
		{
			Tag = tag;
			Attributes = attribs;
			HasChildren = hasChildren;
			Offset = offset;
			EndOffset = endOffset;
		}

		public abstract partial class Attribute2
		{
			/// <summary>
			/// Base of all decoded attribute values; Name is the attribute identifier the value
			/// belongs to.
			/// </summary>
			public readonly dwarf_attribute Name;

			protected Attribute2(dwarf_attribute name)
			{
				Name = name;
			}

			/// <summary>
			/// Base for values that can be read as a 64-bit number through GetNumericValue.
			/// </summary>
			public abstract class NumericAttributeBase : Attribute2
			{
				public readonly AttributeClass Class;

				public abstract ulong GetNumericValue();

				public NumericAttributeBase(dwarf_attribute name, AttributeClass attributeClass) : base(name)
				{
					Class = attributeClass;
				}
			}

			/// <summary>
			/// Base for values that can produce text, either stored inline or looked up through an
			/// ElfContext.
			/// </summary>
			public abstract class StringAttributeBase : Attribute2
			{
				public abstract string GetString(ElfContext context);

				public StringAttributeBase(dwarf_attribute name) : base(name)
				{
				}
			}

			public partial class ValueAttribute<T1> : NumericAttributeBase
			{
				/// <summary>
				/// The value at the width and signedness chosen by ProcessScalarValue;
				/// GetNumericValue widens it with the ToUInt64 helper.
				/// </summary>
				public readonly T1 Value;

				public ValueAttribute(dwarf_attribute name, T1 value, AttributeClass attributeClass) : base(name, attributeClass)
				{
					Value = value;
				}

				public override string ToString()
				{
					return string.Format("{0} = {1}", Name, Value);
				}

				public override ulong GetNumericValue()
				{
					return ValueAttribute<T1>.ToUInt64(Value);
				}
			}

			/// <summary>
			/// A DW_AT_ranges value that also remembers how many bytes it took and where it started
			/// in the stream.
			/// </summary>
			public class RangeAttribute<T1> : ValueAttribute<T1>, IStreamLocated
			{
				private readonly int _byteSize;
				private readonly int _streamPosition;

				public int ByteSize => _byteSize;
				public int StreamPosition => _streamPosition;

				public RangeAttribute(dwarf_attribute name, T1 value, AttributeClass attributeClass, int byteSize, int streamPosition) : base(name, value, attributeClass)
				{
					_byteSize = byteSize;
					_streamPosition = streamPosition;
				}
			}

			/// <summary>
			/// A unit-relative reference; RelocationBase is the unit's start offset, added in
			/// GetNumericValue so the result is a position in the whole section.
			/// </summary>
			public class RelocatedAttribute<T1> : NumericAttributeBase
			{
				public readonly T1 Value;
				/// <summary>
				/// Not readonly, so it can be changed after construction to point the reference at
				/// a different base.
				/// </summary>
				public ulong RelocationBase;

				public RelocatedAttribute(dwarf_attribute name, T1 value, AttributeClass attributeClass, ulong relocationBase) : base(name, attributeClass)
				{
					Value = value;
					RelocationBase = relocationBase;
				}

				public override string ToString()
				{
					return string.Format("{0} = {1}", Name, Value);
				}

				public override ulong GetNumericValue()
				{
					return ValueAttribute<T1>.ToUInt64(Value) + RelocationBase;
				}
			}

			/// <summary>
			/// Holds only an offset into a string section; the text is read on demand.
			/// </summary>
			public class StringReferenceAttribute : StringAttributeBase
			{
				private readonly ulong _offset;
				private readonly bool _isLineString;

				public StringReferenceAttribute(dwarf_attribute name, ulong offset, bool isLineString) : base(name)
				{
					_offset = offset;
					_isLineString = isLineString;
				}

				public override string ToString()
				{
					return string.Format("{0} = (string at 0x{1:x})", Name, _offset);
				}

				/// <summary>
				/// Opens a fresh sub-reader of the chosen section for each call, seeks to the
				/// stored offset and reads the string up to its terminator.
				/// </summary>
				public override string GetString(ElfContext context)
				{
					var reader = (_isLineString ? context.DebugLineStrSection : context.DebugStrSection).SubReader(true);
					reader.Seek((long)_offset, SeekOrigin.Begin);
					return reader.ReadString();
				}
			}

			/// <summary>
			/// A raw byte block or location expression, together with where it was found in the
			/// stream.
			/// </summary>
			public class BlockAttribute : Attribute2
			{
				public readonly byte[] Data;
				/// <summary>
				/// Position of the length prefix, not of the first data byte; the data begins after
				/// LengthSize bytes, or after a ULEB128 when LengthSize is 0.
				/// </summary>
				public readonly long DataPosition;
				public int LengthSize;
				public bool IsExpression;

				private BlockAttribute(dwarf_attribute name, byte[] data, long dataPosition, int lengthSize, bool isExpression) : base(name)
				{
					Data = data;
					DataPosition = dataPosition;
					LengthSize = lengthSize;
					IsExpression = isExpression;
				}

				public override string ToString()
				{
					return string.Format("{0} = (block of {1} bytes)", Name, Data.Length);
				}

				/// <summary>
				/// Reads the length prefix and then the data. When ignoring, the data is skipped
				/// and null is returned instead of an attribute.
				/// </summary>
				internal static Attribute2 Create(dwarf_attribute name, DecodingHelpers.DwarfStreamReader reader, int prefixSize, byte[] scratchBuffer, bool ignore, bool isExpression = false)
				{
					long position = reader.Position;
					var data = ReadBlockData(reader, ReadBlockSizeForPrefixSize(reader, prefixSize, scratchBuffer), ignore);
					if (data == null)
						return null;
					return new BlockAttribute(name, data, position, prefixSize, isExpression);
				}
			}

			/// <summary>
			/// A string stored directly in .debug_info; GetString ignores the context and returns
			/// the stored text.
			/// </summary>
			public class InlineStringAttribute : StringAttributeBase
			{
				public readonly string Text;

				public InlineStringAttribute(dwarf_attribute name, string text) : base(name)
				{
					Text = text;
				}

				public override string ToString()
				{
					return string.Format("{0} = {1}", Name, Text);
				}

				public override string GetString(ElfContext context)
				{
					return Text;
				}
			}

			/// <summary>
			/// Boolean attribute built from DW_FORM_flag or DW_FORM_flag_present.
			/// </summary>
			public class FlagAttribute : Attribute2
			{
				public readonly bool Value;

				public FlagAttribute(dwarf_attribute name, bool value) : base(name)
				{
					Value = value;
				}

				public override string ToString()
				{
					return string.Format("{0} = {1}", Name, Value);
				}
			}

			/// <summary>
			/// How a numeric value is to be read: a plain constant, a unit-relative reference, an
			/// absolute address or reference, a section offset, a type signature, or a constant
			/// taken from the abbreviation.
			/// </summary>
			public enum AttributeClass
			{
				Constant = 0,
				Reference = 1,
				Address = 2,
				SectionOffset = 3,
				Signature = 4,
				ImplicitConst = 5,
			}
		}
	}

	/// <summary>
	/// A decoded entry with attributes keyed by name, tied to the UnitReader it came from so it can
	/// walk onward.
	/// </summary>
	public class DebugInfoEntry
	{
		readonly UnitReader _owner;
		public readonly bool HasChildren;
		public readonly long Offset, EndOffset;
		public readonly Dictionary<dwarf_attribute, RawEntry.Attribute2> Attributes;
		public readonly dwarf_tag Tag;

		public DebugInfoEntry(UnitReader owner, dwarf_tag tag, bool hasChildren, long offset, long endOffset, Dictionary<dwarf_attribute, RawEntry.Attribute2> attribs)
		{
			_owner = owner;
			HasChildren = hasChildren;
			Offset = offset;
			EndOffset = endOffset;
			Attributes = attribs;
			Tag = tag;
		}

		/// <summary>
		/// Turns a RawEntry into a keyed entry; a null input gives null, so callers can pass a
		/// visitor's result directly.
		/// </summary>
		public static DebugInfoEntry FromRaw(UnitReader owner, RawEntry raw)
		{
			if(raw == null)
				return null;
			return new DebugInfoEntry(owner, raw.Tag, raw.HasChildren, raw.Offset, raw.EndOffset, raw.Attributes.ToOverridingDictionary(a => a.Name));
		}

		public override string ToString()
		{
			return string.Format("{0} @{1:x}", Tag, Offset);
		}

		/// <summary>
		/// Returns false when the attribute is absent or is not of type T.
		/// </summary>
		public bool TryGetAttribute<T>(dwarf_attribute attrib, out T val) where T : RawEntry.Attribute2
		{
			val = Attributes.GetOrDefault(attrib) as T;
			return val != null;
		}
		/// <summary>
		/// Null when the attribute is absent or is not numeric, such as a flag, string or block.
		/// </summary>
		public ulong? GetNumericValue(dwarf_attribute attrib)
		{
			return (Attributes.GetOrDefault(attrib) as RawEntry.Attribute2.NumericAttributeBase)?.GetNumericValue();
		}
		public string GetString(dwarf_attribute attrib, ElfContext context)
		{
			return (Attributes.GetOrDefault(attrib) as RawEntry.Attribute2.StringAttributeBase)?.GetString(context);
		}
		public byte[] GetBlock(dwarf_attribute attrib)
		{
			return (Attributes.GetOrDefault(attrib) as RawEntry.Attribute2.BlockAttribute)?.Data;
		}
		public RawEntry.Attribute2 GetAttribute(dwarf_attribute attrib)
		{
			return Attributes.GetOrDefault(attrib);
		}
		/// <summary>
		/// Starts the owner's walk at this entry's EndOffset. For an entry with children this
		/// visits those children and stops at their closing zero code.
		/// </summary>
		public void WalkFrom(IEntryVisitor handler)
		{
			_owner.Header.Walk(_owner.Stream, _owner.Abbreviations, handler, EndOffset);
		}

		/// <summary>
		/// Collects entries following this one with a DebugSymbolFile.VariableCollector and
		/// converts each raw result into a DebugInfoEntry.
		/// </summary>
		public DebugInfoEntry[] GetChildren(bool needCalculatedPositions)
		{
			var tracker = new DebugSymbolFile.VariableCollector(needCalculatedPositions);
			WalkFrom(tracker);
			return tracker.Variables.ArraySelect(i => FromRaw(_owner, i));
		}

		/// <summary>
		/// Searches from this entry with a DebugSymbolFile.InlineFinder given the position and the
		/// unit's version, and returns null when nothing was found.
		/// </summary>
		public DebugInfoEntry GetEntryAt(ulong currentEntryPosition)
		{
			var tracker = new DebugSymbolFile.InlineFinder(currentEntryPosition, _owner.Header.Version);
			WalkFrom(tracker);
			return FromRaw(_owner, tracker?.Found);
		}
	}

	/// <summary>
	/// Random-access reader for one unit, with its own sub-reader of .debug_info, its header and
	/// its abbreviation table.
	/// </summary>
	public class UnitReader
	{
		public readonly ElfContext Context;
		public readonly DecodingHelpers.DwarfStreamReader Stream;
		public readonly UnitHeader Header;
		public readonly AbbreviationTable Abbreviations;
		/// <summary>
		/// Shared by every ReadEntry call on this instance.
		/// </summary>
		readonly byte[] scratchBuffer = new byte[8];

		public UnitReader(ElfContext context, long position)
		{
			Context = context;
			Stream = context.DebugInfoSection.SubReader(true);
			// ReadHeader leaves the stream at the next unit, so ReadEntry always sets Position
			// explicitly before reading.
			Stream.Position = position;
			Header = UnitHeader.ReadHeader(Stream, context.NeedSwap);
			Abbreviations = context.GetAbbreviationTable(Header.AbbrevOffset);
		}

		/// <summary>
		/// skipByteCount is measured from the unit's start offset, the same base ref forms use.
		/// Example: skipping 0x2a reads the entry at Header.Offset + 0x2a. Throws on a zero code
		/// unless mustBeNonNull is false.
		/// </summary>
		public DebugInfoEntry ReadEntryAfter(int skipByteCount, bool mustBeNonNull = true)
		{
			long readback = (long)Header.Offset + skipByteCount;
			var result = ReadEntry(ref readback);
			if (result == null && mustBeNonNull)
				throw new Exception("Reached end of entry stream");
			return result;
		}

		/// <summary>
		/// Decodes the entry at currentPosition and moves currentPosition past it, so repeated
		/// calls go through entries in stream order, the first child coming right after its parent.
		/// On a zero code it returns null and leaves currentPosition unchanged.
		/// </summary>
		internal DebugInfoEntry ReadEntry(ref long currentPosition)
		{
			long pos = currentPosition;
			Stream.Position = pos;
			var code = Stream.ReadLEB128U32();
			if (code == 0)
				return null;
			var abbrev = Abbreviations.GetAbbrev(code);
			var attribs = new Dictionary<dwarf_attribute, RawEntry.Attribute2>();
			foreach (var cmd in abbrev.Attributes)
			{
				var attributeForm = cmd.Form;
				if (attributeForm == dwarf_form.DW_FORM_indirect)
					attributeForm = (dwarf_form)(ushort)Stream.ReadLEB128U32();

				// Reads with ignore false, so a value is returned for every attribute.
				var val = Header.ReadAttribute(Stream, cmd, attributeForm, scratchBuffer, false);
				// If an attribute name repeats, the later value replaces the earlier one.
				attribs[val.Name] = val;
			}
			currentPosition = Stream.Position;
			return new DebugInfoEntry(this, abbrev.Tag, abbrev.HasChildren, pos, currentPosition, attribs);
		}
	}
}
