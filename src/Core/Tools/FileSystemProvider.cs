/*
 * Builds an in-memory tree of named IPathHolder items, in which nested folders are items too. A
 * path is registered token by token: intermediate tokens become folders, created on demand, and
 * the last token is stored under a conflict policy that throws, reuses the existing item or
 * replaces it. Lookups walk the same tokens, and AllItems lists the whole tree depth-first, each
 * item before its contents. ListedVirtualFolder can also keep its items in an insertion-ordered
 * list, which then serves as its Entries.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using MeldeTia.Tools;

public class VirtualFolder : PathNode, ISymbolSet
{
	private Dictionary<string, IPathHolder> _Folders;
	public enum ConflictPolicy { Strict, ReuseFolder, Overwrite };

	public virtual IEnumerable<IPathHolder> Entries { get { return _Folders.Values; } }

	static IEnumerable<IPathHolder> DoGetRecursiveEntries(ISymbolSet folder)
	{
		if (folder == null)
			yield break;
		foreach (var a in folder.Entries)
		{
			yield return a;
			// An item that is not an ISymbolSet casts to null and yields nothing.
			foreach (var b in DoGetRecursiveEntries(a as ISymbolSet))
				yield return b;
		}
	}

	public IEnumerable<IPathHolder> AllItems
	{
		get
		{
			return DoGetRecursiveEntries(this);
		}
	}

	public VirtualFolder(string name = null)
		: base(name)
	{
		_Folders = new Dictionary<string, IPathHolder>();
	}

	protected virtual VirtualFolder CreateChild()
	{
		return new VirtualFolder();
	}

	/// <summary>
	/// Throws if the name is taken by an item that is not a VirtualFolder. A new child comes from
	/// CreateChild so that subclasses get their own folder type.
	/// </summary>
	public VirtualFolder GetOrCreateFolder(string path)
	{
		IPathHolder existing;
		if (_Folders.TryGetValue(path, out existing))
			return existing as VirtualFolder ?? throw new Exception("Cannot create a virtual folder at " + path + " because it already contains another item");
		var folder = CreateChild();
		RegisterVirtualEntryCore(folder, path, ConflictPolicy.Strict);
		return folder;
	}

	/// <summary>
	/// On a name clash, Strict throws and Overwrite replaces the existing item. ReuseFolder returns
	/// the existing item untouched if it is a T; when both are folders, it moves the old folder's
	/// contents into val and replaces the old folder. Any clash left unresolved throws, with this
	/// folder's path in the message.
	/// </summary>
	private T RegisterVirtualEntryCore<T>(T val, string path, ConflictPolicy mode) where T : IPathHolder
	{
		IPathHolder existing;
		if (_Folders.TryGetValue(path, out existing))
		{
			bool resolved = false;

			if (mode == ConflictPolicy.ReuseFolder)
			{
				if (existing is T)
					return (T)existing;
				VirtualFolder existingFolder = existing as VirtualFolder, newFolder = val as VirtualFolder;
				if (existingFolder != null && newFolder != null)
				{
					resolved = true;
					newFolder.MergeWithAnotherVirtualFolder(existingFolder);
				}
			}
			else if (mode == ConflictPolicy.Overwrite)
				resolved = true;
			if (!resolved)
				throw new Exception(string.Format("Another object is registered at {0}/{1}: {2}", PathExtensions.ToPathString(this, '/'), path, existing));
		}
		SetItem(path, val);
		val.Assign(this, path);
		return val;
	}

	protected virtual void SetItem(string path, IPathHolder val)
	{
		_Folders[path] = val;
	}

	/// <summary>
	/// Moves every child of otherFolder into this folder, overwriting same names, and then empties
	/// otherFolder so no item stays listed in both.
	/// </summary>
	private void MergeWithAnotherVirtualFolder(VirtualFolder otherFolder)
	{
		foreach (var kv in otherFolder._Folders)
		{
			SetItem(kv.Key, kv.Value);
			kv.Value.Assign(this, kv.Key);
		}
		otherFolder._Folders.Clear();
	}

	public IPathHolder GetItem(string name)
	{
		return _Folders.GetOrDefault(name);
	}

	public T RegisterVirtualEntry<T>(string fullPath, T val, ConflictPolicy mode = ConflictPolicy.Strict) where T : IPathHolder
	{
		// Both separators are accepted. Empty segments are kept, so "a//b" passes through a folder
		// named "".
		var tokens = fullPath.Replace('\\', '/').Split('/');
		return RegisterVirtualEntry(tokens, 0, val, mode);
	}

	public T RegisterVirtualEntry<T>(string[] names, T val, ConflictPolicy mode = ConflictPolicy.Strict) where T : IPathHolder
	{
		return RegisterVirtualEntry(names, 0, val, mode);
	}

	/// <summary>
	/// Recurses one folder per token. GetOrCreateFolder throws if an intermediate name holds a
	/// non-folder item.
	/// </summary>
	private T RegisterVirtualEntry<T>(string[] tokens, int iTokenStart, T val, ConflictPolicy mode) where T : IPathHolder
	{
		if (iTokenStart == tokens.Length - 1)
			return RegisterVirtualEntryCore<T>(val, tokens[iTokenStart], mode);
		return GetOrCreateFolder(tokens[iTokenStart]).RegisterVirtualEntry<T>(tokens, iTokenStart + 1, val, mode);
	}

	/// <summary>
	/// The base ignores val; ListedVirtualFolder uses it to drop the item from its list.
	/// </summary>
	public virtual void RemoveItem(string path, IPathHolder val)
	{
		_Folders.Remove(path);
	}

	/// <summary>
	/// Returns the deepest item along path that is a T, and sets iMatchLength to the number of
	/// characters consumed up to it, including the separator after it. Example: for "a/b/c" where
	/// a/b is a T and c is absent, it returns b and sets 4; if c matched, 5. Once a token is
	/// missing or lands on a non-folder, all later lookups stay null.
	/// </summary>
	public T FindItemByPath<T>(string path, out int iMatchLength) where T : class
	{
		var fullPath = path;
		T val=null;
		IPathHolder current = this;
		iMatchLength = 0;
		for (int i = 0; i < fullPath.Length;)
		{
			int iNext = fullPath.IndexOfAny(new char[] { '/', '\\' }, i);
			string token;
			if (iNext < 0)
			{
				token = fullPath.Substring(i);
				// Pointing iNext at the last index makes i equal the path length after this token.
				iNext = fullPath.Length - 1;
			}
			else
				token = fullPath.Substring(i, iNext - i);
			current = (current as VirtualFolder)?.GetItem(token);
			i = iNext + 1;
			var tVal = current as T;
			if (tVal != null)
			{
				iMatchLength = i;
				val = tVal;
			}
		}
		return val;
	}
}

public class ListedVirtualFolder : VirtualFolder
{
	private List<IPathHolder> Entries_;

	protected override VirtualFolder CreateChild()
	{
		// A child keeps its parent's list setting.
		return new ListedVirtualFolder(Entries_ != null);
	}

	public override IEnumerable<IPathHolder> Entries
	{
		get
		{
			return (IEnumerable<IPathHolder>)this.Entries_ ?? base.Entries;
		}
	}

	public ListedVirtualFolder(bool includeGenericEntries, string name = null)
		: base(name)
	{
		if (includeGenericEntries)
			Entries_ = new List<IPathHolder>();
	}

	public new ListedVirtualFolder GetOrCreateFolder(string path)
	{
		return (ListedVirtualFolder)base.GetOrCreateFolder(path);
	}

	protected override void SetItem(string path, IPathHolder val)
	{
		base.SetItem(path, val);
		Entries_?.Add(val);
	}

	public override void RemoveItem(string path, IPathHolder val)
	{
		base.RemoveItem(path, val);
		Entries_?.Remove(val);
	}

	/// <summary>
	/// Without a list this is a Strict registration. With one, ReuseFolder with T as IPathHolder
	/// returns any existing item at that name, so a clashing val never enters the dictionary.
	/// Instead it is appended to this folder's list and assigned with the full path as its name.
	/// </summary>
	public void AddTracked(string fullPath, IPathHolder val)
	{
		if (Entries_ == null)
		{
			RegisterVirtualEntry<IPathHolder>(fullPath, val, ConflictPolicy.Strict);
			return;
		}
		if (RegisterVirtualEntry<IPathHolder>(fullPath, val, ConflictPolicy.ReuseFolder) != val)
		{
			Entries_.Add(val);
			val.Assign(this, fullPath);
		}
	}

	/// <summary>
	/// Null when the folder was created without a list.
	/// </summary>
	protected List<IPathHolder> GetTrackedItems()
	{
		return Entries_;
	}
}
