using ZalmeZa.Documents;

public static class VirtualPaths
	{
		public const string VirtualPrefix="virtual:";
		public static DocumentPath CreateVirtualPath(string name, string basePath)
		{
			// For example, name "x" becomes "virtual:x". basePath is passed through unchanged.
			return new DocumentPath(basePath, VirtualPrefix + name);
		}
	}
