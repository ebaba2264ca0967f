using ZalmeZa.Documents;

/// <summary>What the search and symbol results windows ask of their host: show a place, and the settings storage.</summary>
public interface IWorkspace
{
	WorkspaceTag Tag { get; }

	/// <summary>Shows the file in the editor at a zero-based line and column; -1 for the line opens it where it was.</summary>
	void Locate(DocumentPath path, int line, int column);
}

/// <summary>The host's shared objects; <see cref="Storage"/> hands out preference objects (<see cref="IPoolProvider.Rent{T}"/>).</summary>
public class WorkspaceTag
{
	public readonly ChunkHostBase Storage;

	public WorkspaceTag(ChunkHostBase storage)
	{
		Storage = storage;
	}
}
