/*
 * A named node with an optional parent VirtualFolder; Assign sets both, and ToString shows the
 * joined path, or "(unnamed)" when the path is null.
 */
using System.IO;
using System.Security.Cryptography;

public abstract class PathNode : IPathHolder
{
	public VirtualFolder Root { get; private set; }
	public string Path { get; private set; }
	public PathNode(string name = null)
	{
		this.Path = name;
	}

	public void Assign(VirtualFolder dir, string name)
	{
		this.Root = dir;
		this.Path = name;
	}

	public override string ToString() => this.ToPathString() ?? "(unnamed)";
}
