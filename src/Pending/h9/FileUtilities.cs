// Pending (H9): minimal version of FileUtilities (Common/Native.cs, out of the build): the members the ESP-IDF
// dialogs use. DeleteWithBackup here deletes without the long-path helpers (and without a backup, which no ESP-IDF
// caller asks for). The lead merges it.
using System;
using System.Collections.Generic;
using System.IO;

public static class FileUtilities
{
	public static void DeleteWithBackup(string path, string backupPath, bool allowExclusionDelete = false)
	{
		if (!Directory.Exists(path))
			return;
		foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
			File.SetAttributes(file, FileAttributes.Normal);
		Directory.Delete(path, true);
	}

	public static bool DirectoryHasEntries(string path)
	{
		if (!Directory.Exists(path))
			return false;
		return Directory.GetFileSystemEntries(path).Length != 0;
	}

	public static void CopyFileOverwrite(string src, string dest)
	{
		if (File.Exists(dest))
		{
			if ((File.GetAttributes(dest) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				File.SetAttributes(dest, File.GetAttributes(dest) & ~FileAttributes.ReadOnly);
		}
		File.Copy(src, dest, true);
	}

	public delegate bool FileFilter(string file, bool isDir);

	public static void CopyDirectoryContents(string src, string dest, FileFilter filter = null)
	{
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

	// Added by H17 (GcovDetacher.Detach), as in Common/Native.cs.
	public static IEnumerable<string> SplitSemicolonList(IEnumerable<string> paths)
	{
		foreach (var path in paths)
			if (path.Contains(';'))
				foreach (var sub in path.Split(';'))
					yield return sub;
			else
				yield return path;
	}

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
}
