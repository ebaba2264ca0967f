using System.Collections.Generic;

// Pending (H5; no owner listed, settings area): the member VirtualFolder (FileSystemProvider.cs) and SettingsDocument.cs use.
public interface ISymbolSet
{
	IEnumerable<IPathHolder> Entries { get; }
}
