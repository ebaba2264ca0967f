/*
 * Reads the directory and file tables from the header of a DWARF line-number program and turns
 * file indexes into paths. ReadLineProgram seeks to a unit and decodes the fixed header fields in
 * their on-disk order. It then hands off to ReadV5Tables for version 5 and later, which uses
 * self-describing entry formats, or to ReadLegacyTables for older versions. Both build two
 * parallel arrays: directory paths, and FileLocation entries whose fileId indexes that directory
 * array. ResolveFileIndices later registers these paths in a shared FileTable and maps each entry
 * to a location id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.ELFParser.DwarfConstants;
using MeldeTia.Tools;
using PosixPath = System.IO.Path;

public class FileTable2
{
	/// <summary>
	/// Directory paths already combined with the compilation directory; in the legacy layout index
	/// 0 is the compilation directory itself.
	/// </summary>
	private readonly string[] directories;
	/// <summary>
	/// Header file entries, where fileId indexes directories and fileName is the name relative to
	/// that directory.
	/// </summary>
	private readonly FileLocation[] fileEntries;

	internal FileTable2(string[] directories, FileLocation[] fileEntries)
	{
		this.directories = directories;
		this.fileEntries = fileEntries;
	}

	/// <summary>
	/// Joins the entry's directory with its name; when there is no entry array, the default
	/// location has a null name, so the result is null.
	/// </summary>
	public string GetFilePath(int index)
	{
		var location = fileEntries?.TryGet(index) ?? default;
		if (location.fileName == null)
		{
			return null;
		}

		return DebugSymbolFile.CombinePath(directories?.TryGet(location.fileId), location.fileName);
	}

	/// <summary>
	/// Does the same joining as GetFilePath, but for a directory index and name that are not in
	/// fileEntries, such as files defined inside the line program.
	/// </summary>
	internal string BuildPath(int directoryIndex, string fileName)
	{
		var location = new FileLocation(directoryIndex, fileName);
		return DebugSymbolFile.CombinePath(directories?.TryGet(location.fileId), location.fileName);
	}

	public int EntryCount => fileEntries?.Length ?? 0;

	/// <summary>
	/// Decodes one version 5 entry table: a format list, a ULEB entry count, then for each entry
	/// one attribute per format, in format order. Every attribute is read so the stream stays
	/// aligned, but only path and directory-index values are kept.
	/// </summary>
	private static FileLocation[] ReadEntryTable(DecodingHelpers.DwarfStreamReader reader, ElfContext context, UnitHeader unitHeader)
	{
		EntryFormat[] formats = ReadEntryFormats(reader);
		// Scratch space passed to ReadAttribute for fixed-size values.
		byte[] buffer = new byte[8];
		uint count = reader.ReadLEB128U32();
		List<FileLocation> entries = new List<FileLocation>();
		for (uint i = 0; i < count; i++)
		{
			FileLocation entry = default(FileLocation);
			// An entry with no directory-index attribute keeps -1 rather than 0, so it is not
			// attached to the first directory.
			entry.fileId = -1;
			EntryFormat[] formatList = formats;
			for (int j = 0; j < formatList.Length; j++)
			{
				var format = formatList[j];
				bool isPathOrIndex = ((format.ContentType == dwarf_file_table_content_type.DW_LNCT_path) || (format.ContentType == dwarf_file_table_content_type.DW_LNCT_directory_index));

				UnitHeader.RawEntry.Attribute2 attribute = unitHeader.ReadAttribute(reader, default(AbbreviationTable.AttributeSpec), format.Form, buffer, !isPathOrIndex);
				if (format.ContentType == dwarf_file_table_content_type.DW_LNCT_path)
				{
					// A path must decode to a string attribute; any other form aborts the whole
					// table read.
					if (!(attribute is UnitHeader.RawEntry.Attribute2.StringAttributeBase stringAttribute))
					{
						throw new Exception("Directory name is not a string");
					}
					entry.fileName = stringAttribute.GetString(context);
				}
				else if (format.ContentType == dwarf_file_table_content_type.DW_LNCT_directory_index)
				{
					if (!(attribute is UnitHeader.RawEntry.Attribute2.NumericAttributeBase numericAttribute))
					{
						throw new Exception("Directory index is not a number");
					}
					entry.fileId = (int)numericAttribute.GetNumericValue();
				}
			}
			entries.Add(entry);
		}
		return entries.ToArray();
	}

	/// <summary>
	/// Reads the pre-version-5 layout: NUL-terminated include directory strings ended by an empty
	/// string, then file records of name, ULEB directory index, ULEB time and ULEB length, also
	/// ended by an empty name.
	/// </summary>
	private static FileTable2 ReadLegacyTables(DecodingHelpers.DwarfStreamReader reader, string compilationDirectory, string primaryFileName)
	{
		// Slot 0 holds the compilation directory so that directory index 0 resolves to it; listed
		// directories start at 1.
		List<string> directoryList = new List<string>
		{
			compilationDirectory
		};
		string text;
		while (!string.IsNullOrEmpty(text = reader.ReadString()))
		{
			directoryList.Add(DebugSymbolFile.CombinePath(compilationDirectory, text));
		}
		// The primary file is inserted as entry 0 with directory 0, so the first listed file gets
		// index 1, which matches the registers' starting file value of 1.
		List<FileLocation> list = new List<FileLocation>();
		list.Add(new FileLocation
		{
			fileId = 0,
			fileName = primaryFileName
		});
		while (!string.IsNullOrEmpty(text = reader.ReadString()))
		{
			uint directoryIndex = reader.ReadLEB128U32();
			// Modification time and length are read only to move past them.
			reader.ReadLEB128U32();
			reader.ReadLEB128U32();
			list.Add(new FileLocation
			{
				fileId = (int)directoryIndex,
				fileName = text
			});
		}
		return new FileTable2(directoryList.ToArray(), list.ToArray());
	}

	/// <summary>
	/// Reads the version 5 directory table, then the file table, with the same entry reader. For
	/// directories the path lands in fileName, and fileId is ignored.
	/// </summary>
	private static FileTable2 ReadV5Tables(DecodingHelpers.DwarfStreamReader reader, string compilationDirectory, ElfContext context, UnitHeader unitHeader)
	{
		FileLocation[] directoryEntries = ReadEntryTable(reader, context, unitHeader);
		for (int i = 0; i < directoryEntries.Length; i++)
		{
			string directoryName = directoryEntries[i].fileName;
			// A directory with a missing or empty path aborts the read, and the message names its
			// position.
			if (string.IsNullOrEmpty(directoryName))
			{
				throw new Exception("Unspecified path for directory #" + i);
			}
			directoryEntries[i].fileName = DebugSymbolFile.CombinePath(compilationDirectory, directoryName);
		}
		FileLocation[] fileList = ReadEntryTable(reader, context, unitHeader);
		return new FileTable2(directoryEntries.ArraySelect((Func<FileLocation, string>)((FileLocation location) => location.fileName)), fileList);
	}

	/// <summary>
	/// The format count is a single byte; each format is a ULEB content type followed by a ULEB
	/// form code.
	/// </summary>
	private static EntryFormat[] ReadEntryFormats(DecodingHelpers.DwarfStreamReader reader)
	{
		EntryFormat[] formats = new EntryFormat[reader.ReadByte()];
		for (int i = 0; i < formats.Length; i++)
		{
			formats[i].ContentType = (dwarf_file_table_content_type)reader.ReadLEB128U32();
			formats[i].Form = (dwarf_form)(ushort)reader.ReadLEB128U32();
		}
		return formats;
	}

	/// <summary>
	/// Reads the header at offset and leaves the reader just past the file table. When unit is
	/// given, it receives the header, the table, the start offset and the position where the
	/// opcodes begin; RunStateMachine needs all four.
	/// </summary>
	internal static FileTable2 ReadLineProgram(DecodingHelpers.DwarfStreamReader reader, ulong offset, string compilationDirectory, ElfContext context, UnitHeader unitHeader, string primaryFileName, LineProgramUnit unit = null)
	{
		reader.Seek((long)offset, System.IO.SeekOrigin.Begin);
		bool swapBytes = context.NeedSwap;
		PackedHeader header = default(PackedHeader);
		byte[] buffer = new byte[8];
		if (reader.Read(buffer, 0, 4) != 4)
		{
			throw new System.IO.IOException("Cannot read DWARF line number program length");
		}
		// Fixed-size fields read into the buffer are byte-swapped according to context.NeedSwap.
		EndianConverter.ReverseArrayIfNeeded(swapBytes, buffer, 0, 4);
		header.Timestamp = BitConverter.ToUInt32(buffer, 0);
		// A first 32-bit value of 0xFFFFFFFF marks the 64-bit format. The real length then follows
		// in 8 bytes, and IsValid records this; ReadOffset receives that flag, and OffsetSize
		// becomes 12.
		if (header.Timestamp == uint.MaxValue)
		{
			if (reader.Read(buffer, 0, 8) != 8)
			{
				throw new System.IO.IOException("Cannot read DWARF line number program length");
			}
			EndianConverter.ReverseArrayIfNeeded(swapBytes, buffer, 0, 8);
			header.Timestamp = BitConverter.ToUInt64(buffer, 0);
			header.IsValid = true;
		}
		if (reader.Read(buffer, 0, 2) != 2)
		{
			throw new System.IO.IOException("Cannot read DWARF compilation unit version");
		}
		EndianConverter.ReverseArrayIfNeeded(swapBytes, buffer, 0, 2);
		header.Version = BitConverter.ToUInt16(buffer, 0);
		// Version 5 adds two single-byte fields before the header length.
		if (header.Version >= 5)
		{
			header.Level = (byte)reader.ReadByte();
			header.Count = (byte)reader.ReadByte();
		}
		header.Length = (uint)UnitHeader.ReadOffset(reader, buffer, header.IsValid, swapBytes, "header length");
		header.Flags = (byte)reader.ReadByte();
		// Version 4 and later carry one extra byte here, which is read into Reserved.
		if (header.Version >= 4)
		{
			header.Reserved = (byte)reader.ReadByte();
		}
		header.Kind = (byte)reader.ReadByte();
		header.Delta = (sbyte)reader.ReadByte();
		header.Mode = (byte)reader.ReadByte();
		// RunStateMachine divides by Mode for special and const-add opcodes, so zero is rejected
		// here.
		if (header.Mode == 0)
		{
			throw new System.IO.InvalidDataException("Invalid DWARF line range");
		}
		header.Priority = (byte)reader.ReadByte();
		// Priority is the first special opcode. The Priority - 1 standard opcodes each have a ULEB
		// argument count, stored in order so that StandardOpcodeLengths[n - 1] belongs to opcode
		// n. For example, Priority 13 reads 12 counts.
		for (int i = 1; i <= header.Priority - 1; i++)
		{
			uint opcodeLength = reader.ReadLEB128U32();
			unit?.StandardOpcodeLengths?.Add((byte)opcodeLength);
		}
		FileTable2 table;
		if (header.Version >= 5)
		{
			table = ReadV5Tables(reader, compilationDirectory, context, unitHeader);
		}
		else
		{
			table = ReadLegacyTables(reader, compilationDirectory, primaryFileName);
		}
		if (unit != null)
		{
			unit.Header = header;
			unit.Files = table;
			unit.StartOffset = (long)offset;
			// The program start is the reader position after the tables, not a value taken from
			// the header length field.
			unit.ProgramStart = reader.Position;
		}
		return table;
	}

	/// <summary>
	/// Registers every directory and entry path in the shared fileTable and returns location ids
	/// parallel to fileEntries, with -1 where no location could be formed. Returns null when either
	/// array is absent.
	/// </summary>
	internal int[] ResolveFileIndices(FileTable fileTable, bool[] usedFiles, int unitIndex)
	{
		if (directories == null || fileEntries == null)
		{
			return null;
		}
		int[] directoryIds = new int[directories.Length];
		for (int i = 0; i < directories.Length; i++)
		{
			directoryIds[i] = fileTable.GetOrAddFileId(PathUtility.Normalize(directories[i]), true);
		}
		int[] locationIds = new int[fileEntries.Length];
		for (int j = 0; j < fileEntries.Length; j++)
		{
			// When the directory index yields no id, the entry's own name is split at its last
			// slash or backslash. For example, src/a/b.c becomes directory src/a and name b.c,
			// while a bare name with no separator gets -1.
			int directoryId = directoryIds.TryGet2(fileEntries[j].fileId) ?? (-1);
			int locationId;
			if (directoryId >= 0)
			{
				locationId = fileTable.GetOrAddLocation(directoryId, fileEntries[j].fileName, true);
			}
			else
			{
				int separatorIndex = fileEntries[j].fileName?.LastIndexOfAny(new char[2] { '\\', '/' }) ?? (-1);
				if (separatorIndex == -1)
				{
					locationId = -1;
				}
				else
				{
					directoryId = fileTable.GetOrAddFileId(PathHelper.CollapseDotSegments(fileEntries[j].fileName.Substring(0, separatorIndex)), true);
					locationId = fileTable.GetOrAddLocation(directoryId, fileEntries[j].fileName.Substring(separatorIndex + 1), true); 
				}
			}
			locationIds[j] = locationId;
			// Only entries flagged in usedFiles are mapped to unitIndex; ReadLineTable sets those
			// flags for indexes that produced rows. Entries beyond the end of a shorter usedFiles
			// array stay unmapped.
			if (locationId >= 0 && usedFiles != null && j < usedFiles.Length && usedFiles[j])
			{
				fileTable.AddMapping(locationId, unitIndex);
			}
		}
		return locationIds;
	}

	/// <summary>
	/// One column of a version 5 entry table: the kind of content it holds and the form its value
	/// is encoded in.
	/// </summary>
	private struct EntryFormat
	{
		public dwarf_file_table_content_type ContentType;

		public dwarf_form Form;
	}
}
