using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa.Documents;

/// <summary>
/// The program's document manager (<see cref="IDocumentManager"/>): the tool windows attach to it, and documents
/// opened through it are shown in the editor by the workspace (<see cref="ProgramWorkspace.Navigate"/>).
/// Each opened document or folder is a child node whose <see cref="Parent"/> is the manager; all share the manager's
/// component host (<see cref="Data"/>).
/// </summary>
public class ProgramDocumentManager : IDocumentManager
{
	readonly ProgramWorkspace _Workspace;
	readonly List<DocumentHost> _Hosts = new List<DocumentHost>();

	public ProgramDocumentManager(ProgramWorkspace workspace, INode2 parent = null, string path = null, IComponentHost data = null)
	{
		_Workspace = workspace;
		Parent = parent;
		Path = path;
		Data = data ?? parent?.Data;
		KeyboardShortcuts = (parent as IDocumentRegistry)?.KeyboardShortcuts ?? new Dravidor.ObjectSystem.KeyboardShortcutTable();
	}

	/// <summary>Shared by the manager and the nodes it opens.</summary>
	public Dravidor.ObjectSystem.KeyboardShortcutTable KeyboardShortcuts { get; }

	/// <summary>The document or folder of this node; null for the manager itself.</summary>
	public string Path { get; }

	/// <summary>The attached tool windows and documents, in attaching order.</summary>
	public IReadOnlyList<DocumentHost> Hosts => _Hosts;

	public event EventHandler HostsChanged;

	public void Attach(DocumentHost host)
	{
		if (!_Hosts.Contains(host))
			_Hosts.Add(host);
		HostsChanged?.Invoke(this, EventArgs.Empty);
	}

	public void Detach(DocumentHost host)
	{
		if (_Hosts.Remove(host))
			HostsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>The first attached host.</summary>
	public DocumentHost Root => _Hosts.Count > 0 ? _Hosts[0] : null;

	public IDocumentManager OpenDocument(string path, ICommandRouter router = null)
	{
		_Workspace.Navigate(new DocumentPath(path), null);
		return new ProgramDocumentManager(_Workspace, this, path);
	}

	public IDocumentOpener OpenFolder(string path, ICommandRouter router = null)
	{
		if (!Directory.Exists(path))
			throw new DirectoryNotFoundException(path);
		return new Folder(this, path);
	}

	class Folder : IDocumentOpener
	{
		readonly ProgramDocumentManager _Owner;
		readonly string _Path;

		public Folder(ProgramDocumentManager owner, string path)
		{
			_Owner = owner;
			_Path = path;
		}

		public IDocumentManager Open(string path, ICommandRouter router = null) => _Owner.OpenDocument(System.IO.Path.Combine(_Path, path), router);
		public IComponentHost Data => _Owner.Data;
		public INode2 Parent => _Owner;
		public PathSegment2 Children => null;
		public ICommandRouter Layout => null;
	}

	public IComponentHost Data { get; }
	public INode2 Parent { get; }
	public PathSegment2 Children => null;
	public ICommandRouter Layout => null;
}
