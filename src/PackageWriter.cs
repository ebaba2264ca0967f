/*
 * Writes a directory tree into one package file, either directly or piped through an external
 * compressor process. WritePackage scans the tree into a flat list of directory, end-of-directory
 * and file entries. It checksums each file, turns byte-identical files into references to the
 * first copy, then writes a header, an entry table, a size table and the file contents. Dispose
 * must follow, to flush and, with a compressor, to wait for it to finish writing the output file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

public class PackageWriter : IDisposable
{
	public const string HeaderSignature = "XXADVANCEDPKG\0";
	public const int FormatVersion = 1;

	private Predicate<string> _fileFilter;
	private Predicate<string> _directoryFilter;
	private Stream _stream;
	private BinaryWriter _writer;
	private Process _compressorProcess;
	private Task _compressorOutputTask;
	/// <summary>
	/// Read during scanning, so it must be set before WritePackage; when true, ".gz" files are
	/// stored decompressed.
	/// </summary>
	public bool CompressGzip = true;
	private List<PackageEntry> _entries = new List<PackageEntry>();
	private List<FileEntry> _files = new List<FileEntry>();

	public PackageWriter(string outputFile, Predicate<string> fileFilter, string compressor, Predicate<string> directoryFilter = null)
	{
		_fileFilter = fileFilter;
		_directoryFilter = directoryFilter;
		// Without a compressor the package goes straight to the file. Otherwise the process reads
		// the package on standard input, and a background task copies its standard output into the
		// file.
		if (compressor == null)
		{
			_stream = File.Create(outputFile);
		}
		else
		{
			Process process = new Process();
			process.StartInfo.FileName = compressor;
			process.StartInfo.Arguments = "-z -9 -T0 -e";
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardError = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.UseShellExecute = false;
			process.Start();
			Stream output = File.Create(outputFile);
			_compressorOutputTask = Task.Run(() =>
			{
				using (output)
					process.StandardOutput.BaseStream.CopyTo(output);
			});
			_stream = process.StandardInput.BaseStream;
			_compressorProcess = process;
		}
		_writer = new BinaryWriter(_stream);
	}

	private void ScanDirectory(string directory)
	{
		foreach (string subdirectory in Directory.GetDirectories(directory))
		{
			// A filter returning false excludes the item; a null filter includes everything.
			if (_directoryFilter?.Invoke(subdirectory) == false)
				continue;

			// Each included subdirectory becomes a named opening entry, then its own contents,
			// then an unnamed closing entry. Within each directory, subdirectories are listed
			// before files.
			_entries.Add(new PackageEntry { Kind = ErrorLevel.Info, Name = Path.GetFileName(subdirectory) });
			ScanDirectory(subdirectory);
			_entries.Add(new PackageEntry { Kind = ErrorLevel.Notice });
		}

		foreach (string file in Directory.GetFiles(directory))
		{
			if (_fileFilter?.Invoke(file) == false)
				continue;

			bool isGzip = CompressGzip && file.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase);
			FileEntry entry = new FileEntry { Kind = isGzip ? ErrorLevel.Fatal : ErrorLevel.Error, Name = Path.GetFileName(file), SourcePath = file };
			_entries.Add(entry);
			_files.Add(entry);
		}
	}

	/// <summary>
	/// Buffers the section in memory so it can be written with its byte length first, as an int.
	/// </summary>
	private void WriteSection(Action<BinaryWriter> writeContents)
	{
		MemoryStream buffer = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(buffer);
		writeContents(writer);
		writer.Flush();
		byte[] data = buffer.ToArray();
		_writer.Write(data.Length);
		_writer.Write(data);
	}

	public event ProgressHandler Progress;

	public void WritePackage(string rootDirectory, SearchResult header)
	{
		ScanDirectory(rootDirectory);
		_entries.Add(new PackageEntry { Kind = ErrorLevel.Custom });
		// Files are indexed in this sort order, which differs from the scan order kept in the
		// entry table.
		_files.Sort((left, right) => left.SortKey.CompareTo(right.SortKey));

		Dictionary<string, List<FileEntry>> filesByChecksum = new Dictionary<string, List<FileEntry>>();
		int maxPathLength = 0;
		for (int i = 0; i < _files.Count; i++)
		{
			Progress?.Invoke(ProgressStage.Scan, i, _files.Count);
			FileEntry file = _files[i];
			// Path length relative to the root, counting the separator: root "/r" and file
			// "/r/a.txt" give 7.
			int pathLength = file.SourcePath.Length - rootDirectory.Length + 1;
			if (pathLength > maxPathLength)
				maxPathLength = pathLength;

			file.Prepare(i + 1);
			string checksum = _files[i].ChecksumHex;
			List<FileEntry> sameChecksum;
			// Files are grouped by MD5 and compared byte by byte only within a group, so a
			// checksum collision is not taken for a duplicate.
			if (!filesByChecksum.TryGetValue(checksum, out sameChecksum))
				filesByChecksum[checksum] = sameChecksum = new List<FileEntry>();

			bool isDuplicate = false;
			foreach (FileEntry candidate in sameChecksum)
			{
				if (file.IsSameContent(candidate.SourcePath))
				{
					isDuplicate = true;
					file.MarkDuplicateOf(candidate);
					break;
				}
			}

			// Removing a duplicate and stepping i back gives the next file the same index, so kept
			// files are numbered 1 to n without gaps. With A, a copy of A, and C, file C gets
			// index 2.
			if (isDuplicate)
				_files.RemoveAt(i--);
			else
				sameChecksum.Add(file);
		}

		header.MaxPathLength = maxPathLength;
		// The signature is raw bytes with no length prefix. Fixed-size ints and BinaryWriter's
		// length-prefixed strings follow, with null strings written as empty.
		_writer.Write(Encoding.UTF8.GetBytes(HeaderSignature));
		_writer.Write(FormatVersion);
		_writer.Write((int)header.Location);
		_writer.Write(header.Line ?? "");
		_writer.Write(header.File ?? "");
		_writer.Write(header.Match ?? "");
		_writer.Write(header.Context ?? "");
		_writer.Write(header.MaxPathLength);
		_writer.Write(header.Offset);
		_writer.Write((int)header.Source);

		WriteSection(writer =>
		{
			foreach (PackageEntry entry in _entries)
				entry.WriteEntry(writer);
		});

		long totalSize = 0;
		// This section runs before the content loop, so totalSize is complete before any write
		// progress is reported.
		WriteSection(writer =>
		{
			foreach (FileEntry file in _files)
			{
				writer.Write(file.CompressedSize);
				totalSize += file.CompressedSize;
			}
		});

		long progressDone = 0;
		Action<int> onProgress = bytes =>
		{
			progressDone += bytes;
			Progress?.Invoke(ProgressStage.Write, progressDone, totalSize);
		};

		foreach (FileEntry file in _files)
			file.WriteVerified(_writer, onProgress);

		_writer.Flush();
	}

	/// <summary>
	/// Closing the writer ends the compressor's input, which lets the process exit and the output
	/// copy finish.
	/// </summary>
	public void Dispose()
	{
		_writer.Close();
		_stream.Dispose();
		_compressorProcess?.WaitForExit();
		_compressorOutputTask?.Wait();
	}

	private class PackageEntry
	{
		public ErrorLevel Kind;
		public string Name;

		public virtual void WriteEntry(BinaryWriter writer)
		{
			writer.Write((byte)(int)Kind);
			if (Name != null)
				writer.Write(Name);
		}
	}

	private class FileEntry : PackageEntry
	{
		public string SourcePath;
		private byte[] _checksum;
		private int _duplicateOfIndex;
		private int _size = -1;

		public int Index { get; private set; }

		public string SortKey
		{
			get
			{
				string fileName = Path.GetFileName(SourcePath);
				string extension = Path.GetExtension(fileName).ToLower();
				// C and C++ sources and headers share one key prefix so they sort together:
				// "Main.CPP" gives ".001.csource.main" and "readme.txt" gives ".txt.readme".
				if (extension == ".c" || extension == ".cpp" || extension == ".h" || extension == ".hpp")
					extension = ".001.csource";
				return (extension + "." + Path.GetFileNameWithoutExtension(fileName)).ToLower();
			}
		}

		public void Prepare(int index)
		{
			ComputeChecksum(null, out _checksum, out _size);
			Index = index;
		}

		/// <summary>
		/// Bytes read by ComputeChecksum, which for a ".gz" entry is the decompressed length.
		/// </summary>
		public int CompressedSize => _size;

		public string ChecksumHex
		{
			get
			{
				StringBuilder builder = new StringBuilder();
				foreach (byte b in _checksum)
					builder.AppendFormat("{0:x2}", b);
				return builder.ToString();
			}
		}

		public override void WriteEntry(BinaryWriter writer)
		{
			// A duplicate is written as kind byte 6, its name and the index of the file it copies,
			// with no size or checksum.
			if (_duplicateOfIndex != 0)
			{
				writer.Write((byte)6);
				writer.Write(Name);
				writer.Write(_duplicateOfIndex);
				return;
			}

			base.WriteEntry(writer);
			writer.Write(CompressedSize);
			writer.Write(_checksum, 0, 4);
			writer.Write(Index);
		}

		private void ComputeChecksum(BinaryWriter output, out byte[] checksum, out int size, Action<int> progress = null)
		{
			byte[] buffer = new byte[1048576];
			MD5 md5 = MD5.Create();
			using (FileStream file = File.OpenRead(SourcePath))
			{
				size = 0;
				Stream source = file;
				if (Kind == ErrorLevel.Fatal)
					source = new GZipStream(file, CompressionMode.Decompress);

				while (true)
				{
					int done = source.Read(buffer, 0, buffer.Length);
					if (done == 0)
						break;

					output?.Write(buffer, 0, done);
					progress?.Invoke(done);
					size += done;
					md5.TransformBlock(buffer, 0, done, null, 0);
				}
			}

			md5.TransformFinalBlock(new byte[0], 0, 0);
			checksum = md5.Hash;
		}

		public void WriteVerified(BinaryWriter writer, Action<int> progress)
		{
			byte[] checksum;
			int size;
			// Streams the file into the package while hashing it again, and throws if the checksum
			// or size differs from the scan, for instance when the file changed in between. By
			// then the bytes are already written.
			ComputeChecksum(writer, out checksum, out size, progress);
			for (int i = 0; i < _checksum.Length; i++)
			{
				if (_checksum[i] != checksum[i])
					throw new Exception("Checksum mismatch for " + SourcePath);
			}

			if (size != _size)
				throw new Exception("Size mismatch for " + SourcePath);
		}

		internal void MarkDuplicateOf(FileEntry original)
		{
			Index = -1;
			_duplicateOfIndex = original.Index;
		}

		internal bool IsSameContent(string otherPath)
		{
			byte[] first = File.ReadAllBytes(SourcePath);
			byte[] second = File.ReadAllBytes(otherPath);
			if (first.Length != second.Length)
				return false;

			for (int i = 0; i < first.Length; i++)
			{
				if (first[i] != second[i])
					return false;
			}
			return true;
		}
	}

	public delegate void ProgressHandler(ProgressStage stage, long done, long total);

	public enum ProgressStage
	{
		Scan = 0,
		Write = 1,
	}
}
