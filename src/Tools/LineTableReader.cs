/*
 * Runs DWARF line-number programs and turns the rows they emit into source-line tables.
 * RunStateMachine walks a unit's opcode bytes from ProgramStart to the unit's end, updating a
 * LineStateMachine and calling a callback at the start, on each row and at the end. ReadLineTable
 * supplies RowCollector as that callback. It maps each row's file index to a cached SourceFile,
 * builds LineRow values with zero-based lines and flag bits, and reports which file indexes were
 * used. FileTable2.ReadLineProgram must fill the unit first so its header, offsets and opcode
 * lengths are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ZalmeZa.ELFParser.DwarfConstants;

using BitConverter = System.BitConverter;
using PosixPath = System.IO.Path;

public static class LineTableReader
{
	/// <summary>
	/// Runs the unit's program over the reader's whole byte array; offsets in the unit are absolute
	/// positions in that array.
	/// </summary>
	public static void ExecuteProgram(LineProgramUnit unit, DecodingHelpers.DwarfStreamReader reader, LineTableReader.LineProgramRunner.RowCallback callback)
	{
		LineTableReader.LineProgramRunner.RunStateMachine(unit, new LineTableReader.LineProgramRunner.ByteReader(reader.GetData()), callback);
	}

	/// <summary>
	/// Returns null when no row resolved to a file or when collectRows is false. In both cases
	/// usedFiles is still grown if needed and flagged for every file index that was seen.
	/// </summary>
	public static LineTableReader.LineTable ReadLineTable(LineProgramUnit unit, DecodingHelpers.DwarfStreamReader reader, bool collectRows, ref bool[] usedFiles)
	{
		RowCollector collector = new RowCollector();
		collector.Unit = unit;
		collector.ShouldCollect = collectRows;
		collector.Files = new List<SourceFile>();
		collector.Rows = new List<LineRow>();
		collector.HasRows = false;
		LineTableReader.LineProgramRunner.RunStateMachine(collector.Unit, new LineTableReader.LineProgramRunner.ByteReader(reader.GetData()), collector.OnRowEmitted);
		if (!collector.HasRows)
		{
			return null;
		}
		if (usedFiles != null)
		{
			if (collector.Files.Count > usedFiles.Length)
			{
				Array.Resize(ref usedFiles, collector.Files.Count);
			}
			for (int i = 0; i < collector.Files.Count; i++)
			{
				if (collector.Files[i] != null)
				{
					usedFiles[i] = true;
				}
			}
		}
		if (!collector.ShouldCollect)
		{
			return null;
		}
		// The table is named after the first cache slot, which is null if file index 0 never
		// appeared in a row.
		return new LineTableReader.LineTable(collector.Rows, collector.Files.FirstOrDefault());
	}

	/// <summary>
	/// Reacts only to Row events, so Start and End are ignored. Rows whose file index is out of
	/// range are dropped, and lines are stored zero-based.
	/// </summary>
	private sealed class RowCollector {
		public void OnRowEmitted(LineProgramRunner.RowEventKind kind, long offset, LineProgramRunner.LineStateMachine state)
		{
			if (kind == LineProgramRunner.RowEventKind.Row)
			{
				SourceFile sourceFile = LineTableReader.GetSourceFile(Unit, Files, (ushort)state.File);
				if (sourceFile != null)
				{
					LineTableReader.RowFlags flags = LineTableReader.RowFlags.None;
					if (state.IsStmt)
					{
						flags |= LineTableReader.RowFlags.IsStmt;
					}
					if (state.BasicBlock)
					{
						flags |= LineTableReader.RowFlags.BasicBlock;
					}
					if (state.EndSequence)
					{
						flags |= LineTableReader.RowFlags.EndSequence;
					}
					if (state.PrologueEnd)
					{
						flags |= LineTableReader.RowFlags.PrologueEnd;
					}
					if (state.EpilogueBegin)
					{
						flags |= LineTableReader.RowFlags.EpilogueBegin;
					}
					HasRows = true;
					if (ShouldCollect)
					{
						Rows.Add(new LineRow(sourceFile, (int)(state.Line - 1), state.Address, flags));
					}
				}
			}
		}
		public LineProgramUnit Unit;
		public List<SourceFile> Files;
		public bool HasRows;
		public bool ShouldCollect;
		public List<LineRow> Rows;
	}

	/// <summary>
	/// Applies the same range check as LineProgramUnit.GetFileName. It pads the cache with nulls so
	/// the index can be reached, then creates at most one SourceFile per index in each run.
	/// </summary>
	private static SourceFile GetSourceFile(LineProgramUnit unit, List<SourceFile> files, ushort fileIndex)
	{
		int index = (int)fileIndex;
		if (index < 0 || index >= unit.Files.EntryCount + (unit.DefinedFiles?.Count ?? 0))
		{
			return null;
		}
		while (index >= files.Count)
		{
			files.Add(null);
		}
		if (files[index] == null)
		{
			files[index] = new SourceFile(unit.GetFileName(fileIndex));
		}
		return files[index];
	}

	public class SourceFile
	{
		public readonly string OriginalPath;

		public readonly string FullPath;

		/// <summary>
		/// Paths containing '&lt;' are kept unchanged. Absolute '/' paths have their dot segments
		/// collapsed. Other paths are resolved against the process's current directory by
		/// Path.GetFullPath. Any exception falls back to the raw path.
		/// </summary>
		public SourceFile(string path)
		{
			OriginalPath = path;
			try
			{
				if (path == null || path.IndexOf('<') != -1)
				{
					FullPath = path;
				}
				else if (OriginalPath.StartsWith("/"))
				{
					FullPath = PathHelper.CollapseDotSegments(OriginalPath);
				}
				else
				{
					FullPath = Path.GetFullPath(OriginalPath);
				}
			}
			catch
			{
				FullPath = path;
			}
		}

		public override string ToString()
		{
			return OriginalPath;
		}
	}

	public static class LineProgramRunner
	{
		public delegate void RowCallback(LineProgramRunner.RowEventKind kind, long offset, LineProgramRunner.LineStateMachine state);

		public enum RowEventKind
		{
			Start = 0,
			Row = 1,
			End = 2
		}

		public class ByteReader
		{
			private readonly byte[] data;

			private readonly int length;

			/// <summary>
			/// On failure, offset stays where it was and the callers return 0, so a ULEB read at
			/// the end of the data sees a 0 byte and stops.
			/// </summary>
			private bool TryAdvance(ref long offset, int size, out int start)
			{
				start = (int)offset;
				if (offset + size > length)
				{
					return false;
				}
				offset += size;
				return true;
			}

			public ByteReader(byte[] bytes)
			{
				data = bytes;
				length = bytes.Length;
			}

			/// <summary>
			/// Accumulates 7-bit groups, then sign-extends from the top bit of the last group. For
			/// example, 0x7F gives -1, and 0x80 0x7F gives 0x3F80 with bit 13 set, which is -128.
			/// </summary>
			public long ReadSLeb128(ref long offset)
			{
				int value = 0;
				int shift = 0;
				while (true)
				{
					byte b = ReadByte(ref offset);
					value |= (b & 0x7F) << shift;
					if ((b & 0x80) == 0)
					{
						break;
					}
					shift += 7;
				}
				if ((value & (1 << shift + 6)) != 0)
				{
					value |= ~((1 << shift + 6) - 1);
				}
				return value;
			}

			/// <summary>
			/// Accumulates in 32 bits; for example, the bytes E5 8E 26 give 624485.
			/// </summary>
			public ulong ReadULeb128(ref long offset)
			{
				uint value = 0u;
				int shift = 0;
				while (true)
				{
					byte b = ReadByte(ref offset);
					value |= (uint)((b & 0x7F) << shift);
					if ((b & 0x80) == 0)
					{
						break;
					}
					shift += 7;
				}
				return value;
			}

			/// <summary>
			/// Fixed-size values here use host byte order; no NeedSwap handling happens at this
			/// level.
			/// </summary>
			public ushort ReadUInt16(ref long offset)
			{
				if (TryAdvance(ref offset, 2, out var start))
				{
					return BitConverter.ToUInt16(data, start);
				}
				return 0;
			}

			/// <summary>
			/// Only the number of bytes consumed matters, and that is the same for signed and
			/// unsigned decoding.
			/// </summary>
			public void SkipLeb128(ref long offset)
			{
				this.ReadSLeb128(ref offset);
			}

			public byte ReadByte(ref long offset)
			{
				if (TryAdvance(ref offset, 1, out var start))
				{
					return data[start];
				}
				return 0;
			}

			/// <summary>
			/// Stops after the NUL or at the end of the data; the terminator is included in the
			/// decoded range and then trimmed.
			/// </summary>
			public string ReadString(ref long offset)
			{
				long start = offset;
				while (offset < length && data[offset++] != 0)
				{
				}
				return Encoding.UTF8.GetString(data, (int)start, (int)(offset - start)).TrimEnd(new char[1]);
			}

			public ulong ReadUInt64(ref long offset)
			{
				if (TryAdvance(ref offset, 8, out var start))
				{
					return BitConverter.ToUInt64(data, start);
				}
				return 0uL;
			}

			public uint ReadUInt32(ref long offset)
			{
				if (TryAdvance(ref offset, 4, out var start))
				{
					return BitConverter.ToUInt32(data, start);
				}
				return 0u;
			}

			public int GetLength()
			{
				return length;
			}
		}

		public class LineRegisters
		{
			public ulong Address;

			public int Line;

			public ushort Column;

			public ushort File;

			public bool IsStmt;

			public bool BasicBlock;

			public bool EndSequence;

			public bool PrologueEnd;

			public bool EpilogueBegin;

			public uint Isa;

			/// <summary>
			/// Line and File start at 1, as every sequence does after a reset.
			/// </summary>
			public LineRegisters(bool isStmt = false)
			{
				Line = 1;
				File = 1;
				IsStmt = isStmt;
			}

			/// <summary>
			/// Called after each row. IsStmt, EndSequence and the address registers carry over.
			/// </summary>
			public void ClearFlags()
			{
				BasicBlock = false;
				PrologueEnd = false;
				EpilogueBegin = false;
			}

			public void Reset(bool isStmt)
			{
				Address = 0uL;
				Line = 1;
				Column = 0;
				File = 1;
				IsStmt = isStmt;
				BasicBlock = false;
				EndSequence = false;
				PrologueEnd = false;
				EpilogueBegin = false;
				Isa = 0u;
			}
		}

		public class LineStateMachine : LineProgramRunner.LineRegisters
		{
			public LineProgramUnit Unit;

			private LineProgramRunner.RowCallback callback;

			private int emittedRows;

			/// <summary>
			/// The initial IsStmt comes from the header's Kind byte; the Start event fires before
			/// any opcode runs.
			/// </summary>
			public LineStateMachine(LineProgramUnit unit, LineProgramRunner.RowCallback callback) : base(unit.Header.Kind != 0)
			{
				Unit = unit;
				this.callback = callback;
				emittedRows = 0;
				callback?.Invoke(LineProgramRunner.RowEventKind.Start, 0L, this);
			}

			/// <summary>
			/// The callback sees the state before the per-row flags are cleared.
			/// </summary>
			public void EmitRow(long offset)
			{
				emittedRows++;
				callback?.Invoke(LineProgramRunner.RowEventKind.Row, offset, this);
				this.ClearFlags();
			}

			public void Finalize(long offset)
			{
				emittedRows = -1;
				callback?.Invoke(LineProgramRunner.RowEventKind.End, offset, this);
			}

			public void ResetForUnit()
			{
				this.Reset(Unit.Header.Kind != 0);
			}

			public override string ToString()
			{
				string text = string.Format("{0}:{1}  => {2:x8}", PathHelper.GetFileName(Unit.GetFileName(File)), Line, Address);
				if (IsStmt)
				{
					text += " [stmt]";
				}
				if (BasicBlock)
				{
					text += " [block]";
				}
				if (EndSequence)
				{
					text += " [eseq]";
				}
				if (PrologueEnd)
				{
					text += " [endprol]";
				}
				if (EpilogueBegin)
				{
					text += " [epilog]";
				}
				return text;
			}
		}

		/// <summary>
		/// Returns the end offset, which is where the next unit begins. For example, StartOffset
		/// 0x100, length 0x50 and the 32-bit format give end 0x100 + 0x50 + 4 = 0x154.
		/// </summary>
		public static long RunStateMachine(LineProgramUnit unit, LineProgramRunner.ByteReader reader, LineProgramRunner.RowCallback callback)
		{
			long offset = unit.ProgramStart;
			long end = unit.StartOffset + (long)unit.Header.Timestamp + unit.OffsetSize;
			LineStateMachine state = new LineStateMachine(unit, callback);
			while (offset < end && offset < reader.GetLength())
			{
				byte opcode = reader.ReadByte(ref offset);
				if (opcode == 0)
				{
					long lengthStart = offset;
					// Subtracts the bytes the length field itself took up. For example, a one-byte
					// length of 5 gives remaining 4, which selects a 32-bit address in case 2.
					long remaining = (long)reader.ReadULeb128(ref offset) - (offset - lengthStart);
					byte extendedOpcode = reader.ReadByte(ref offset);
					switch (extendedOpcode)
					{
					case 1:
						// The end-of-sequence row is emitted with EndSequence set, and then all
						// registers return to their starting values.
						state.EndSequence = true;
						state.EmitRow(offset);
						state.ResetForUnit();
						break;
					case 2:
						if (remaining == 4)
						{
							state.Address = reader.ReadUInt32(ref offset);
						}
						else
						{
							state.Address = reader.ReadUInt64(ref offset);
						}
						break;
					case 3:
					{
						// Defined files are appended after the header entries and addressed
						// through LineProgramUnit.GetFileName.
						DefinedFile definedFile = default(DefinedFile);
						definedFile.Name = reader.ReadString(ref offset);
						definedFile.DirectoryIndex = reader.ReadULeb128(ref offset);
						definedFile.ModificationTime = reader.ReadULeb128(ref offset);
						definedFile.Length = reader.ReadULeb128(ref offset);
						LineProgramUnit owner = state.Unit;
						(owner.DefinedFiles ?? (owner.DefinedFiles = new List<DefinedFile>())).Add(definedFile);
						break;
					}
					default:
						offset += remaining;
						break;
					}
					continue;
				}
				// Opcodes below Priority are standard ones; advance_pc is scaled by Flags, but
				// case 9 adds its 16-bit operand unscaled.
				if (opcode < unit.Header.Priority)
				{
					switch (opcode)
					{
					case 1:
						state.EmitRow(offset);
						break;
					case 2:
						state.Address += reader.ReadULeb128(ref offset) * (ulong)unit.Header.Flags;
						break;
					case 3:
						state.Line += (int)reader.ReadSLeb128(ref offset);
						break;
					case 4:
						state.File = (ushort)reader.ReadULeb128(ref offset);
						break;
					case 5:
						state.Column = (ushort)reader.ReadULeb128(ref offset);
						break;
					case 6:
						state.IsStmt = !state.IsStmt;
						break;
					case 7:
						state.BasicBlock = true;
						break;
					case 8:
					{
						// Uses the address advance of special opcode 255. For example, Priority
						// 13, Mode 14 and Flags 1 give (255 - 13) / 14 * 1 = 17.
						ulong constAdvance = (byte)(255 - unit.Header.Priority) / (uint)unit.Header.Mode * unit.Header.Flags;
						state.Address += constAdvance;
						break;
					}
					case 9:
						state.Address += reader.ReadUInt16(ref offset);
						break;
					case 10:
						state.PrologueEnd = true;
						break;
					case 11:
						state.EpilogueBegin = true;
						break;
					case 12:
						state.Isa = (uint)reader.ReadULeb128(ref offset);
						break;
					default:
					{
						// Opcodes this code does not handle are skipped by their declared ULEB
						// argument count, which is why ReadLineProgram must have filled
						// StandardOpcodeLengths.
						byte argumentCount = unit.StandardOpcodeLengths[opcode - 1];
						for (int argument = 0; argument < argumentCount; argument++)
						{
							reader.SkipLeb128(ref offset);
						}
						break;
					}
					}
					continue;
				}
				// Special opcode example: with Priority 13, Delta -5, Mode 14 and Flags 1, opcode
				// 75 becomes 62, which advances the address by 62 / 14 * 1 = 4 and the line by -5
				// + 62 % 14 = 1, then emits a row.
				byte adjustedOpcode = (byte)(opcode - unit.Header.Priority);
				int addressAdvance = adjustedOpcode / unit.Header.Mode * unit.Header.Flags;
				int lineAdvance = unit.Header.Delta + adjustedOpcode % unit.Header.Mode;
				state.Line += lineAdvance;
				state.Address += (ulong)addressAdvance;
				state.EmitRow(offset);
			}
			state.Finalize(offset);
			return end;
		}
	}

	[Flags]
	public enum RowFlags : int
	{
		None = 0,
		IsStmt = 1,
		BasicBlock = 2,
		EndSequence = 4,
		PrologueEnd = 8,
		EpilogueBegin = 0x10
	}

	public struct LineRow
	{

		public readonly SourceFile SourceFile;

		public readonly int Line;

		public readonly ulong Address;

		public readonly RowFlags Flags;

		/// <summary>
		/// Equal only when lines match and the files are the same instance or have the same
		/// lowercased full path. Path.GetFullPath throws on a null path, and the catch then
		/// compares the lowercased strings directly.
		/// </summary>
		public bool IsSameFile(LineRow other)
		{
			if (Line != other.Line)
			{
				return false;
			}
			try
			{
				if (SourceFile == other.SourceFile)
				{
					return true;
				}
				return Path.GetFullPath(SourceFile?.FullPath?.ToLower()) == Path.GetFullPath(other.SourceFile?.FullPath?.ToLower());
			}
			catch
			{
				return SourceFile?.FullPath?.ToLower() == other.SourceFile?.FullPath?.ToLower();
			}
		}

		public bool HasFile => SourceFile != null;

		public bool HasFlag(RowFlags flag)
		{
			return (Flags & flag) != 0;
		}

		public LineRow(SourceFile sourceFile, int line, ulong address, RowFlags flags)
		{
			Flags = flags;
			SourceFile = sourceFile;
			Line = line;
			Address = address;
		}

		/// <summary>
		/// Adds 1 to show the line number in its original one-based form.
		/// </summary>
		public override string ToString()
		{
			return $"{SourceFile}:{Line + 1} => 0x{Address:x8} [{Flags}]";
		}
	}

	/// <summary>
	/// A file record added by the define-file extended opcode during execution.
	/// </summary>
	public struct DefinedFile
	{
		public string Name;
		public ulong DirectoryIndex;

		public ulong ModificationTime;

		public ulong Length;
	}

	public class LineTable
	{
		public LineRow[] Rows;

		public readonly string FileName;

		public override string ToString()
		{
			return FileName ?? "???";
		}

		public LineTable(List<LineRow> rows, SourceFile firstFile)
		{
			// Rows are copied into an array, so later changes to the list do not affect the table.
			Rows = rows.ToArray();
			FileName = firstFile?.OriginalPath;
		}
	}
}
