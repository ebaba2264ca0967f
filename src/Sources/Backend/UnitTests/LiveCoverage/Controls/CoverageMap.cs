/*
 * Runs a helper process that shares a named memory view and two named semaphores with this host.
 * The constructor starts the process, waits for its ready signal, checks the header it writes,
 * then lays out each object's info data, with relocations resolved, and a counter area in the
 * shared memory. Each Collect reads counter bytes through an IMemoryReader, copies only the
 * changed ones into shared memory, writes a table of the changed modules, wakes the server and
 * waits for its reply. Dispose sets a flag in the header, wakes the server once more and waits for
 * it to exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MeldeTia.Tools;

/// <summary>
/// All shared-memory addresses here are in the server's address space; GetServerPointer maps them
/// into the view, so every write must go through it.
/// </summary>
public class CoverageHost : IDisposable
{
	private readonly SharedMemoryView _Heap;
	private readonly Semaphore _InputSemaphore;
	private readonly Semaphore _OutputSemaphore;
	private readonly Process _Server;
	/// <summary>
	/// Holds the byte size of ServerBlock, not a version number; the control header sits right
	/// after that block in the view.
	/// </summary>
	private readonly int _Version;
	private readonly ModuleCoverage[] _Files;
	/// <summary>
	/// Every counter slot of every module, sorted by target address so nearby slots can be merged
	/// into one read.
	/// </summary>
	private readonly CounterSlot[] _Blocks;
	private readonly int _FileMapOffset;
	private readonly HostSettings _Options;
	private readonly int _ServerBaseAddress;
	private JobObject _ProcessTracker;

	private const int ExpectedServerVersion = 1;

	private void UpdateLocalHeap(ModuleCoverage[] TrackedFiles)
	{
		// The file table starts right after the control header, and it holds one 4-byte info-block
		// address per module in the order given.
		int size = _FileMapOffset + Marshal.SizeOf(typeof(ControlHeader));
		ControlHeader fileMap = new ControlHeader
		{
			Flags = 0,
			FileCount = TrackedFiles.Length,
			TableOffset = size
		};
		byte[] fileMapData = TrackedFiles.SelectMany(f => BitConverter.GetBytes(f.BlockOffset)).ToArray();
		// The header goes at view offset _Version, the same place Dispose later writes its flag.
		Marshal.StructureToPtr(fileMap, GetServerPointer(_FileMapOffset), false);
		//Must follow the fileMap()
		Marshal.Copy(fileMapData, 0, GetServerPointer(fileMap.TableOffset), fileMapData.Length);
	}

	/// <summary>
	/// Returns info only for modules whose counters changed, or for all modules when ForceUpdate is
	/// set, and fills Timings.
	/// </summary>
	public CoverageFileInfo[] Collect(IMemoryReader Reader, bool ForceUpdate, out RunTimings Timings)
	{
		Timings = default(RunTimings);
		DateTime start = DateTime.Now;

		// Flags are cleared first; ApplyCounters sets them again for any module whose bytes
		// differ.
		foreach (var f in _Files)
			f.Changed = false;

		if (Reader is IBatchReader batchReader)
		{
			// A batch reader gets one request per slot and is passed MaxGapPercent.
			ChunkRequest[] requests = new ChunkRequest[_Blocks.Length];
			for (int i = 0; i < requests.Length; i++)
			{
				CounterSlot block = _Blocks[i];
				requests[i] = new ChunkRequest { Address = block.address, Data = new byte[block.size], Size = block.size };
			}

			batchReader.ReadBatch(requests, _Options.MaxGapPercent);

			for (int i = 0; i < requests.Length; i++)
				ApplyCounters(_Blocks[i], requests[i].Data, 0, ForceUpdate);
		}
		else if (_Options.MergeThreshold == 0)
		{
			// With MergeThreshold 0, each slot is read with its own call.
			foreach (var block in _Blocks)
			{
				byte[] data = new byte[block.size];
				Reader.ReadMemory(block.address, data, 0, data.Length);
				ApplyCounters(block, data, 0, ForceUpdate);
			}
		}
		else
		{
			// Otherwise sorted slots are merged into spans. Because current starts as null, the
			// first TryAppend check is not true, and ReadBlock on null does nothing before the
			// first span is opened.
			CoverageBlock current = null;
			foreach (var block in _Blocks)
			{
				// Zero-size slots are skipped so they never open or stretch a span.
				if (block.size == 0)
					continue;

				if (current?.TryAppend(block, _Options) != true)
				{
					ReadBlock(Reader, current, ForceUpdate);
					current = new CoverageBlock(block);
				}
			}

			// Flushes the last open span, which the loop never reads.
			ReadBlock(Reader, current, ForceUpdate);
		}

		// ApplyTime covers the memory reads as well as the copying.
		Timings.ApplyTime = DateTime.Now - start;

		ModuleCoverage[] changedFiles = _Files.Where(f => f.Changed | ForceUpdate).ToArray();
		if (changedFiles.Length != 0)
		{
			foreach (var f in changedFiles)
			{
				// Any existing file at a changed module's path is deleted before the server is
				// woken.
				if (File.Exists(f.Path))
					File.Delete(f.Path);
			}

			start = DateTime.Now;
			UpdateLocalHeap(changedFiles);
			// The server only acts after the file table is written; waiting on the output
			// semaphore makes the call synchronous, and ShutdownTimeout is its limit.
			_InputSemaphore.Release();
			if (!_OutputSemaphore.WaitOne(_Options.ShutdownTimeout))
				throw new TimeoutException("Coverage server failed to update the coverage data");

			Timings.UpdateTime = DateTime.Now - start;
		}

		return changedFiles.ArraySelect(f => f.FileInfo);
	}

	private void ApplyCounters(CounterSlot Slot, byte[] Data, int Offset, bool ForceUpdate)
	{
		// A slot's first sighting always applies, because lastValues is still null; after that,
		// unchanged bytes are skipped unless ForceUpdate is set.
		if (Slot.lastValues != null && !ForceUpdate)
		{
			bool unchanged = true;
			for (int i = 0; i < Slot.size; i++)
			{
				if (Slot.lastValues[i] != Data[Offset + i])
				{
					unchanged = false;
					break;
				}
			}

			if (unchanged)
				return;
		}

		if (Slot.lastValues == null)
			Slot.lastValues = new byte[Slot.size];

		for (int i = 0; i < Slot.size; i++)
			Slot.lastValues[i] = Data[Offset + i];

		Slot.OwnerFile.Changed = true;
		// Copies into the slot's place in the counter area, which is where the relocated info data
		// points.
		Marshal.Copy(Data, Offset, GetServerPointer(Slot.sharedOffset), Slot.size);
	}

	private void ReadBlock(IMemoryReader Reader, CoverageBlock Block, bool ForceUpdate)
	{
		// Null means no span is open yet.
		if (Block == null)
			return;

		byte[] data = new byte[Block.ByteCount];
		Reader.ReadMemory(Block.startAddress, data, 0, data.Length);

		foreach (var slot in Block.Counters)
		{
			// The slot's position inside the span's buffer: a span from 0x2000 with a slot at
			// 0x2010 gives 16.
			int offset = (int)(slot.address - Block.startAddress);
			ApplyCounters(slot, data, offset, ForceUpdate);
		}
	}

	private static int Align8(int value)
	{
		// Rounds up to a multiple of 8: 13 gives 16, 16 stays 16.
		return (value + 7) & ~7;
	}

	public CoverageHost(string DLLPath, ItemBag File, HostSettings Options)
	{
		_Options = Options;

		Guid guid6 = Guid.NewGuid();
		string guid = guid6.ToString();
		string fileMapName = "LiveCoverageMap_" + guid;
		string inputSemaphoreName = "LiveCoverageIn_" + guid;
		string outputSemaphoreName = "LiveCoverageOut_" + guid;

		int totalStringLength = 0;
		int totalBlockLength = 0;

		// Sizes are summed over valid objects only: their info data plus every symbol that has a
		// size.
		ObjectCoverage[] objects = File.Items.ArrayWhere(f => f.IsValid);
		foreach (var f in objects)
		{
			totalStringLength += f.Data.Length;
			totalBlockLength += f.Symbols.Where(s => !s.IsUnsized).Sum(s => s.Size);
		}

		_Version = Marshal.SizeOf(typeof(ServerBlock));

		// The view holds the aligned info data, the counters, the ServerBlock, the control header
		// and 4 bytes of table per object.
		int fileMapSize = Align8(totalStringLength) + totalBlockLength + _Version + Marshal.SizeOf(typeof(ControlHeader))
		                   + objects.Length * 4;

		_Heap = new SharedMemoryView(fileMapName, fileMapSize, true);
		// Both semaphores start at zero, so each side blocks until the other releases.
		_InputSemaphore = new Semaphore(0, int.MaxValue, inputSemaphoreName);
		_OutputSemaphore = new Semaphore(0, int.MaxValue, outputSemaphoreName);

		_Server = new Process
		{
			StartInfo = new ProcessStartInfo
			{
				FileName = DLLPath,
				Arguments = fileMapName + " " + inputSemaphoreName + " " + outputSemaphoreName,
				UseShellExecute = false,
				CreateNoWindow = true,
			}
		};

		try
		{
			_Server.Start();
		}
		catch(Win32Exception ex)
		{
			throw new Exception("Missing " + _Server.StartInfo.FileName, ex);
		}

		_ProcessTracker = new JobObject(true, new Process[] { _Server });

        // WaitAny returns 0 only when the server signals ready; a process exit or a timeout gives
        // another index and aborts construction.
        if (WaitHandle.WaitAny(new WaitHandle[] { _OutputSemaphore, ProcessWaitExtensions.ToWaitHandle(_Server) }, Options.StartTimeout) != 0)
		{
			throw new Exception("Coverage server failed to initialize correctly");
		}
		
		// The server fills the ServerBlock at the start of the view before signalling.
		ServerBlock data = (ServerBlock)Marshal.PtrToStructure(_Heap.ViewAddress, typeof(ServerBlock));

		if (data.Version != ExpectedServerVersion)
		{
			throw new Exception("Unexpected coverage server version: " + data.Version);
		}

		if (data.CounterBlockSize == 0)
		{
			throw new Exception("Coverage server block is corrupt");
		}

		// The server's counter block size is also its base address, so with 0x1000 an address of
		// 0x1010 maps to view offset 0x10.
		_ServerBaseAddress = data.CounterBlockSize;
		
		_Files = PrepareCoverageBlocks(data, objects, totalStringLength, totalBlockLength, out _FileMapOffset);
        // Slots come from each module's Counters, which holds only slots with a non-zero target
        // address.
        _Blocks = _Files.SelectMany(f => f.Counters).OrderBy(b => b.address).ToArray();
    }

	public bool IsRunning
	{
		get
		{
			// False when there is no process or it has exited.
			return _Server?.HasExited == false;
		}
	}

	private IntPtr GetServerPointer(int addr)
	{
		return _Heap.OffsetAddress(addr - _ServerBaseAddress);
	}

	private ModuleCoverage[] PrepareCoverageBlocks(ServerBlock data, ObjectCoverage[] files,
		int totalStringLength, int totalBlockLength, out int fileMapOffset)
	{
		// The first symbol entry is the only host symbol available to relocations, and it must be
		// non-zero.
		int gcov_merge_add_offset = data.Symbols[0];

		if (gcov_merge_add_offset == 0)
		{
			throw new Exception("Missing __gcov_merge_add");
		}

		Dictionary<string, int> hostSymbols = new Dictionary<string, int>
		{
			{ "__gcov_merge_add", gcov_merge_add_offset }
		};

		// Layout in server addresses: ServerBlock, control header, file table, info blocks, then
		// counters from the next multiple of 8.
		fileMapOffset = data.CounterBlockSize + _Version;

		int fileMapEnd = fileMapOffset + Marshal.SizeOf(typeof(ControlHeader));

		List<byte> localFileData = new List<byte>();
		List<ModuleCoverage> trackedFiles = new List<ModuleCoverage>();

		int fileInfoBlockAddress = fileMapEnd + files.Length * 4;

		CounterAllocator innerStorage = new CounterAllocator(Align8(fileInfoBlockAddress + totalStringLength));

		foreach (var f in files)
		{
			string srcPath = f.FileName;
			// Only objects with a rooted file name are tracked. Every valid object's data was
			// counted in totalStringLength, so a skipped one with data makes the size check below
			// throw.
			if (srcPath != null && Path.IsPathRooted(srcPath))
			{
				ModuleCoverage t = new ModuleCoverage(Path.GetFullPath(srcPath), fileInfoBlockAddress + localFileData.Count, trackedFiles.Count);
				ProcessFile(f, localFileData, t, hostSymbols, innerStorage);
				trackedFiles.Add(t);
			}
		}

		if (localFileData.Count != totalStringLength)
		{
			throw new Exception(
				$"Unexpected info block size: {localFileData.Count} instead of {totalStringLength}");
		}

		// Allocating less than the computed total is allowed; more is not.
		if (innerStorage.TotalSize > totalBlockLength)
		{
			throw new Exception(
				$"Unexpected counter block size: {innerStorage.TotalSize} instead of {totalBlockLength}");
		}

		Marshal.Copy(localFileData.ToArray(), 0, GetServerPointer(fileInfoBlockAddress), localFileData.Count);

		return trackedFiles.ToArray();
	}

	private void ProcessFile(ObjectCoverage file, List<byte> localFileData, ModuleCoverage trackedFile, Dictionary<string, int> hostSymbols, CounterAllocator innerStorage)
	{
		// Relocations are applied to a copy so the object's own data is left as it was.
		byte[] adjusted = (byte[])file.Data.Clone();
		foreach (var relocation in file.Relocations)
		{
			// The 4 bytes at the relocation offset hold either an offset inside this module's info
			// block or a symbol index, depending on the kind.
			int offsetExpected = BitConverter.ToInt32(adjusted, (int)relocation.Offset);

			int offsetToWrite;

			switch (relocation.Kind)
			{
				case ObjectCoverage.RelocKind.Data:
					// The offset is made absolute by adding the module's info-block address.
					offsetToWrite = trackedFile.BlockOffset + offsetExpected;
					break;

				case ObjectCoverage.RelocKind.String:
					var sym = file.Symbols[offsetExpected];

					// Symbols without a size must be host symbols; sized ones get fresh counter
					// space with their target address.
					if (sym.IsUnsized)
					{
						if (hostSymbols.TryGetValue(sym.Name, out int globalAddress))
						{
							offsetToWrite = globalAddress;
						}
						else
						{
							throw new Exception("Unresolved host symbol: " + sym.Name);
						}
					}
					else
					{
						offsetToWrite = innerStorage.Allocate(trackedFile, sym.Value, sym.Size);
					}
					break;

				default:
					throw new Exception("Unsupported coverage relocation type:" + (int)relocation.Kind);
			}

			// The resolved address overwrites the same 4 bytes it was read from.
			BitConverter.GetBytes(offsetToWrite).CopyTo(adjusted, (int)relocation.Offset);
		}

		localFileData.AddRange(adjusted);
	}

	public void Dispose()
	{
		// Writes 1 into the control header's Flags field, where updates write 0, before waking the
		// server.
		Marshal.WriteInt32(_Heap.ViewAddress, _Version, 1);
		_InputSemaphore.Release();
		_Server.WaitForExit(_Options.ShutdownTimeout);

		_Heap.Dispose();
		_ProcessTracker.Dispose();
	}

	class CoverageBlock
	{
		public readonly ulong startAddress;
		/// <summary>
		/// Running total of bytes inside the span that belong to no slot.
		/// </summary>
		private int _GapBytes;

		public int ByteCount { get; private set; }

		private ulong EndAddress
		{
			get
			{
				return startAddress + (uint)ByteCount;
			}
		}

		public IEnumerable<CounterSlot> Counters
		{
			get
			{
				return _Counters;
			}
		}

		private List<CounterSlot> _Counters = new List<CounterSlot>();

		public CoverageBlock(CounterSlot first)
		{
			startAddress = first.address;
			ByteCount = first.size;
			_Counters.Add(first);
		}

		public bool TryAppend(CounterSlot slot, HostSettings settings)
		{
			// A span already larger than MergeThreshold takes no more slots.
			if (ByteCount > settings.MergeThreshold)
				return false;

			int gap = _GapBytes;
			if (slot.address > EndAddress)
				gap += (int)(slot.address - EndAddress);

			// A slot that overlaps or lies inside the span does not shrink it.
			ulong end = slot.address + (uint)slot.size;
			int newSize = ByteCount;
			if (end > EndAddress)
				newSize = (int)(end - startAddress);

			// The gap is measured against the span's size before it grows: 8 gap bytes over 32 is
			// 25 percent, which is rejected when MaxGapPercent is 20. The long multiply keeps gap
			// * 100 from overflowing.
			if (gap * 100L / ByteCount > settings.MaxGapPercent)
				return false;

			_GapBytes = gap;
			ByteCount = newSize;
			_Counters.Add(slot);
			return true;
		}
	}

	class CounterSlot
	{
		public ModuleCoverage OwnerFile;
		public readonly int sharedOffset;
		public readonly int size;
		public readonly ulong address;
		public byte[] lastValues;

		public CounterSlot(ModuleCoverage ownerFile, int sharedOffset, int size, ulong address)
		{
			OwnerFile = ownerFile;
			this.sharedOffset = sharedOffset;
			this.size = size;
			this.address = address;
			// Slots with target address 0 still take space in the counter area but are never read
			// or copied.
			if (address != 0)
				ownerFile.Counters.Add(this);
		}

		public override string ToString()
		{
			return string.Format("0x{0:x8}, {1} => 0x{2:x8}", address, size, sharedOffset);
		}
	}

	/// <summary>
	/// Hands out counter space in order with no alignment, starting from the offset given to it.
	/// </summary>
	class CounterAllocator
	{
		private int _NextOffset;

		public int TotalSize { get; private set; }

		private List<CounterSlot> _Slots = new List<CounterSlot>();

		public CounterAllocator(int startOffset)
		{
			_NextOffset = startOffset;
		}

		public int Allocate(ModuleCoverage file, ulong address, int size)
		{
			int offset = _NextOffset;
			_Slots.Add(new CounterSlot(file, offset, size, address));
			_NextOffset += size;
			TotalSize += size;
			return offset;
		}

		public CounterSlot[] Finalize()
		{
			return _Slots.ArrayWhere(s => s.address != 0);
		}
	}

	class ModuleCoverage
	{
		/// <summary>
		/// The server address of this module's info data, which the file table passes to the
		/// server.
		/// </summary>
		public readonly int BlockOffset;
		public bool Changed;
		public readonly CoverageFileInfo FileInfo;

		public string Path
		{
			get
			{
				return FileInfo.FullPath;
			}
		}

		public override string ToString()
		{
			return Path;
		}

		public List<CounterSlot> Counters = new List<CounterSlot>();

		public ModuleCoverage(string Path, int fileInfoBlockAddress, int localIndex)
		{
			FileInfo = new CoverageFileInfo { FullPath = Path, Index = localIndex };
			BlockOffset = fileInfoBlockAddress;
		}
	}

	/// <summary>
	/// Sequential 12-byte layout written at the start of the file map.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct ControlHeader
	{
		public uint Flags;
		public int FileCount;
		public int TableOffset;
	}

	/// <summary>
	/// Sequential layout of 1024 ints, 4096 bytes, which is also _Version.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct ServerBlock
	{
		public int CounterBlockSize;
		public int Version;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
		public int[] Reserved;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1008)]
		public int[] Symbols;
	}

	public struct ChunkRequest
	{
		public ulong Address;
		public byte[] Data;
		public int Padding;
		public int Size;
		public int Tag;
	}

	/// <summary>
	/// A reader that takes all slot requests in one call.
	/// </summary>
	public interface IBatchReader : IMemoryReader
	{
		void ReadBatch(ChunkRequest[] Requests, int MaxGapPercent);
	}

	public struct HostSettings
	{
		public int StartTimeout;
		public int ShutdownTimeout;
		public int MergeThreshold;
		public int MaxGapPercent;
	}

	public interface IMemoryReader
	{
		void ReadMemory(ulong Address, byte[] Data, int Offset, int Size);
	}

	public struct RunTimings
	{
		public TimeSpan ApplyTime;
		public TimeSpan UpdateTime;
	}
}

/// <summary>
/// Index is the module's position among the tracked modules.
/// </summary>
public struct CoverageFileInfo
{
	public string FullPath;
	public int Index;

	public override string ToString()
	{
		return FullPath;
	}
}
