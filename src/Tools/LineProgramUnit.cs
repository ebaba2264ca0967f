/*
 * Holds one parsed line-number program unit: its header, its header file table, the byte offsets
 * used to run its opcodes, and the files added by define-file opcodes.
 */
using System.Collections.Generic;
using ZalmeZa.ELFParser.DwarfConstants;

public class LineProgramUnit
{
			public PackedHeader Header;

			public FileTable2 Files;

			public long StartOffset;

			public long ProgramStart;

			public List<LineTableReader.DefinedFile> DefinedFiles;

			public bool HasSupportedVersion
			{
				get
				{
					if (Header.Version >= 2)
					{
						return Header.Version <= 5;
					}
					return false;
				}
			}

			public int OffsetSize
			{
				get
				{
					if (!Header.IsValid)
					{
						return 4;
					}
					return 12;
				}
			}

			public List<byte> StandardOpcodeLengths = new List<byte>();

			/// <summary>
			/// Header entries come first and defined files after them. With EntryCount 3 and two
			/// defined files, index 4 maps to DefinedFiles[1], and index 5 gives null.
			/// </summary>
			public string GetFileName(ushort fileIndex)
			{
				int index = (int)fileIndex;
				if (index < 0 || index >= Files.EntryCount + (DefinedFiles?.Count ?? 0))
				{
					return null;
				}
				if (index < Files.EntryCount)
				{
					return Files.GetFilePath(index);
				}
				LineTableReader.DefinedFile definedFile = DefinedFiles[index - Files.EntryCount];
				return Files.BuildPath((int)definedFile.DirectoryIndex, definedFile.Name);
			}
}
