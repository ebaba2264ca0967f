/*
 * File and directory helpers for deleting trees with a backup fallback, moving or merging
 * directories, copying with overwrite, writing only when content differs, expanding semicolon and
 * wildcard path lists, and deleting with retries until a timeout. The methods keep no shared
 * state. MoveDirectory and CopyDirectoryContents recurse through subdirectories, and
 * CopyDirectoryContents copies each file through CopyFileOverwrite, which passes copy errors to
 * ThrowIfPathTooLong. ResolveWildcardPaths calls ResolveWildcardPath for each path, which hands
 * multi-segment patterns to EnumerateMatchingFiles. Several helpers swallow exceptions and return
 * a default instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

public static class FileUtilities
{
	public static void DeleteWithBackup(string path, string backupPath, bool allowExclusionDelete = false)
	{
		var errorList = new List<ContainerSlot>();
		// The callback gets a ContainerSlot; when its Holder is JobState2.Running and a backup
		// folder was given, the item at Key is moved into the backup folder, otherwise it is added
		// to errorList.
		FileSystemHelpers.DeleteTree(LongPath.FromAnyPath(path), failure =>
		{
			if (failure.Holder == JobState2.Running && backupPath != null)
			{
				if (!Directory.Exists(backupPath))
					Directory.CreateDirectory(backupPath);
				try
				{
					// The target name is backupPath\{new guid}-{file name}, so two failed items
					// with the same file name do not collide; if the move throws, execution falls
					// through and the item is recorded as a failure.
					FileSystemHelpers.Move(LongPath.FromRawPath(failure.Key), LongPath.FromAnyPath(string.Format("{0}\\{1}-{2}", backupPath, Guid.NewGuid(), PathHelper.GetFileName(failure.Key))), FileSystemHelpers.rk8.yke);
					return;
				}
				catch { }
			}
			errorList.Add(failure);
		});

		// Paused failures are ignored only when allowExclusionDelete is true; any other recorded
		// failure makes the method throw with the total count.
		int failedCount = 0;
		foreach (var failure in errorList)
		{
			if (failure.Holder == JobState2.Paused && allowExclusionDelete)
				continue;
			failedCount++;
		}

		if (failedCount > 0)
			throw new Exception(string.Format("Failed to delete {0} items.", failedCount));
	}

	public static bool DirectoryHasEntries(string path)
	{
		if (!Directory.Exists(path))
			return false;
		// A directory that exists but is empty gives false, the same as a missing one.
		return Directory.GetFileSystemEntries(path).Length != 0;
	}

	public static void MoveDirectory(string baseDir, string targetDir)
	{
		string nameInsteadOfFinal = null;

		// If we are trying to merge into a child directory only, then first create the full directory
		if (targetDir.StartsWith(baseDir.TrimEnd('\\') + "\\", StringComparison.InvariantCultureIgnoreCase))
		{
			Directory.CreateDirectory(targetDir);

			var rel = FilePathHelper.ComputeRelativePath(baseDir, targetDir, false);
			nameInsteadOfFinal = rel.Split('\\').FirstOrDefault();
			// A leading ".." means the target is not really below the base.
			if (nameInsteadOfFinal == null || nameInsteadOfFinal == "..")
				throw new Exception("Invalid path while trying to move " + baseDir + " to " + targetDir);
		}

		// Quick check
		if (!Directory.Exists(targetDir))
		{
			// The parent is created so that a single Directory.Move can rename the whole tree; if
			// that throws, the code falls back to merging file by file.
			Directory.CreateDirectory(Path.GetDirectoryName(targetDir));
			try
			{
				Directory.Move(baseDir, targetDir);
				return;
			}
			catch { }
		}

		// Ensure the directory exists
		Directory.CreateDirectory(targetDir);

		// Copy over all the files
		foreach (var s in Directory.GetFiles(baseDir))
		{
			// The destination swaps the base prefix for the target, so C:\a\x.txt with target D:\b
			// becomes D:\b\x.txt; an existing file is deleted first because File.Move does not
			// overwrite.
			var dest = targetDir + s.Substring(baseDir.Length);
			if (File.Exists(dest))
				File.Delete(dest);
			File.Move(s, dest);
		}

		// Handle all subdirectories
		foreach (var s in Directory.GetDirectories(baseDir))
		{
			// If we are merging into a subdirectory, then skip the recursion in that subdirectory
			if (nameInsteadOfFinal != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(s), nameInsteadOfFinal) == 0)
				continue;

			string dest = targetDir + s.Substring(baseDir.Length);
			MoveDirectory(s, dest);
		}

		// If we aren't doing a partial merge, then we can delete the original directory
		if (nameInsteadOfFinal == null)
			Directory.Delete(baseDir);
	}

	/// <summary>
	/// Returns default(DateTime) for a null or empty path, a missing file or any error while
	/// reading the time.
	/// </summary>
	public static DateTime GetFileWriteTime(string path)
	{
		if (string.IsNullOrEmpty(path))
			return default;
		try
		{
			if (!File.Exists(path))
				return default;
			return File.GetLastWriteTime(path);
		}
		catch { return default; }
	}

	public static void DeleteFileInDirectory(string baseDir, string path)
	{
		try
		{
			path = Path.Combine(baseDir, path);
			if (File.Exists(path))
				File.Delete(path);
		}
		catch { }
	}

	public static void DeleteFileIfExists(string path)
	{
		try
		{
			if (path != null)
			{
				if (File.Exists(path))
					File.Delete(path);
			}
		}
		catch { }
	}

	public static void CopyFileOverwrite(string src, string dest)
	{
		if (File.Exists(dest))
		{
			// The read-only flag is cleared first because File.Copy with overwrite fails on a
			// read-only destination.
			if ((File.GetAttributes(dest) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				File.SetAttributes(dest, File.GetAttributes(dest) & ~FileAttributes.ReadOnly);
		}

		try
		{
			File.Copy(src, dest, true);
		}
		catch (Exception ex)
		{
			// Throws PathTooLongException wrapping the original error when either path is too
			// long; otherwise the original exception is rethrown unchanged.
			ThrowIfPathTooLong(ex, src, dest);
			throw;
		}
	}

	public static void ThrowIfPathTooLong(Exception ex, params string[] paths)
	{
		// A path of 260 or more characters, the classic Windows MAX_PATH limit, is reported as too
		// long.
		foreach (string s in paths)
			if (s.Length >= 260)
				throw new PathTooLongException("Path too long: " + s, ex);
	}

	/// <summary>
	/// The filter returns false to skip an entry; a skipped directory is not created or recursed
	/// into.
	/// </summary>
	public delegate bool FileFilter(string file, bool isDir);

	public static void CopyDirectoryContents(string src, string dest, FileFilter filter = null)
	{
		// Trimming makes Substring(src.Length + 1) drop exactly one separator: with src C:\s\ and
		// file C:\s\a.txt, the relative name is a.txt.
		src = src.TrimEnd('/', '\\');
		dest = dest.TrimEnd('/', '\\');
		foreach (var srcFile in Directory.GetFiles(src))
		{
			if (filter != null && !filter(srcFile, false))
				continue;
			string file = srcFile.Substring(src.Length + 1);
			CopyFileOverwrite(srcFile, Path.Combine(dest, file));
		}
		foreach (var srcDir in Directory.GetDirectories(src))
		{
			if (filter != null && !filter(srcDir, true))
				continue;
			string dir = srcDir.Substring(src.Length + 1);
			string destDir = Path.Combine(dest, dir);
			if (!Directory.Exists(destDir))
				Directory.CreateDirectory(destDir);
			CopyDirectoryContents(srcDir, destDir, filter);
		}
	}

	/// <summary>
	/// An unchanged file is not rewritten, so its write time stays the same; a failed read falls
	/// through to the write, and write errors propagate.
	/// </summary>
	public static void WriteTextIfChanged(string path, string data)
	{
		try
		{
			if (File.Exists(path))
				if (File.ReadAllText(path) == data)
					return;
		}
		catch { }
		File.WriteAllText(path, data);
	}

	public static void WriteBytesIfChanged(string path, byte[] data)
	{
		try
		{
			if (File.Exists(path))
				if (SequenceHelpers.ArrayEquals(File.ReadAllBytes(path), data))
					return;
		}
		catch { }
		File.WriteAllBytes(path, data);
	}

	/// <summary>
	/// Each entry containing ';' is split, so "a;b" yields "a" and "b", and "a;" also yields an
	/// empty string.
	/// </summary>
	public static IEnumerable<string> SplitSemicolonList(IEnumerable<string> paths)
	{
		foreach (var path in paths)
			if (path.Contains(';'))
				foreach (var sub in path.Split(';'))
					yield return sub;
			else
				yield return path;
	}

	/// <summary>
	/// Only the last segment is treated as a pattern. For "src\*.cs" this runs GetFiles("src",
	/// "*.cs"); paths without wildcards are returned as absolute paths.
	/// </summary>
	public static IEnumerable<string> ExpandWildcards(IEnumerable<string> paths)
	{
		foreach (var path in paths)
			if (path.IndexOfAny(new[] { '?', '*' }) != -1)
			{
				var slashIndex = path.LastIndexOfAny(new[] { '\\', '/' });
				string s, fileName;
				if (slashIndex == -1)
				{
					s = ".";
					fileName = path;
				}
				else
				{
					s = path.Substring(0, slashIndex);
					fileName = path.Substring(slashIndex + 1);
				}
				foreach (var file in Directory.GetFiles(s, fileName))
					yield return file;
			}
			else
				yield return Path.GetFullPath(path);
	}

	/// <summary>
	/// Matches one segment at a time: for "a*\b\*.txt", it finds the directories matching "a*",
	/// then "b" in each, then files and directories matching "*.txt".
	/// </summary>
	public static IEnumerable<string> EnumerateMatchingFiles(string dir, string path)
	{
		int dirIndex = path.IndexOfAny(new[] { '/', '\\' });
		if (dirIndex != -1)
		{
			var subdir = path.Substring(0, dirIndex);
			path = path.Substring(dirIndex + 1);
			foreach (var sub in Directory.GetDirectories(dir, subdir))
				foreach (var s in EnumerateMatchingFiles(sub, path))
					yield return s;
		}
		else
		{
			foreach (var s in Directory.GetFileSystemEntries(dir, path))
				yield return s;
		}
	}

	public static IEnumerable<string> ResolveWildcardPath(string path)
	{
		int wildcardIndex = path.IndexOfAny(new[] { '?', '*' });
		if (wildcardIndex == -1)
		{
			yield return Path.GetFullPath(path);
			yield break;
		}

		// Searching backward from the first wildcard splits at the last separator before it, so
		// "C:\x\a*\b\*.cs" gives dir C:\x and pattern a*\b\*.cs.
		int slashIndex = path.LastIndexOfAny(new[] { '\\', '/' }, wildcardIndex);
		string dir, pattern;
		if (slashIndex == -1)
		{
			dir = ".";
			pattern = path;
		}
		else
		{
			dir = path.Substring(0, slashIndex);
			pattern = path.Substring(slashIndex + 1);
		}
		foreach (var file in EnumerateMatchingFiles(dir, pattern))
			yield return file;
	}

	public static IEnumerable<string> ResolveWildcardPaths(IEnumerable<string> paths)
	{
		foreach (var path in paths)
			foreach (var s in ResolveWildcardPath(path))
				yield return s;
	}

	public static long GetFileLength(string path)
	{
		// Throws if the file is missing or cannot be opened for reading.
		using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
			return fs.Length;
	}

	/// <summary>
	/// The timeout is in milliseconds; a missing file ends the loop at once.
	/// </summary>
	public static void DeleteFileWithRetry(string path, int timeout)
	{
		var start = DateTime.Now;
		while (true)
		{
			try
			{
				if (!File.Exists(path))
					break;
				File.Delete(path);
			}
			catch when ((DateTime.Now - start).TotalMilliseconds < timeout)
			{
				Thread.Sleep(200);
				continue;
			}
			// Reached only after a successful delete.
			break;
		}
	}
}
