/*
 * Plain counters for files, directories, symbolic links and total bytes, with no logic of their
 * own.
 */
using System.Security.Cryptography;

namespace MeldeTia
{
	public class DirectoryStatistics
	{
		public int TotalFiles;
		public int TotalDirectories;
		public int TotalSymlinks;
		public long TotalBytes;
	}
}
