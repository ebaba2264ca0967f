/*
 * Simple descriptor and tree types that supply a fixed list of completion items.
 * SimpleCompletionItem starts with one string as both caption and name and resolves its
 * documentation from LookupKey. StringCompletionSource wraps an item sequence, or an array of
 * names, as the Children array that CompletionEngine searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class SimpleCompletionItem : IDescriptor
{
	string _caption;
	string _name;
	CompletionKind _kind;
	RenderFlags _owner;
	int _count;
	uint _weight;
	string _lookupKey;

	public SimpleCompletionItem(string name, Enum kind)
	{
		// Caption is what CompletionEngine matches against and what ToString returns.
		Caption = Name = name;
		Kind = new CompletionKind(kind);
	}

	public string Caption
	{
		get { return _caption; }
		set { _caption = value; }
	}
	public string Name
	{
		get { return _name; }
		set { _name = value; }
	}
	public CompletionKind Kind
	{
		get { return _kind; }
		set { _kind = value; }
	}
	/// <summary>
	/// CompletionEngine reads the Bold flag for non-inherited-first ordering and the Italic flag
	/// for hiding inaccessible entries.
	/// </summary>
	public RenderFlags RenderFlags
	{
		get { return _owner; }
		set { _owner = value; }
	}
	/// <summary>
	/// CompletionEngine uses Count as the depth when sorting compatible items first, and it
	/// replaces a Weight of 0 with the parent's Code.
	/// </summary>
	public int Count
	{
		get { return _count; }
		set { _count = value; }
	}
	public uint Weight
	{
		get { return _weight; }
		set { _weight = value; }
	}
	public string LookupKey
	{
		get { return _lookupKey; }
		set { _lookupKey = value; }
	}

	public virtual IFileLocation Resolve(DocumentationRequest request)
	{
		return TextItem.Create(LookupKey);
	}

	public override string ToString()
	{
		return Caption;
	}
}

public class StringCompletionSource : ITreeNode
{
	readonly IDescriptor[] _children;
	readonly bool _hasChildren;
	bool _isExpanded;
	readonly int _depth;
	readonly IUnitInfo[] _siblings;
	readonly IUnitInfo _parent;

	public StringCompletionSource(IEnumerable<IDescriptor> items)
	{
		// The sequence is copied into an array once, so later changes to it are not seen.
		_children = items.ToArray();
	}

	public StringCompletionSource(string[] names, Enum kind)
	{
		// Each name becomes a SimpleCompletionItem of the same kind.
		_children = names.ArraySelect(n => new SimpleCompletionItem(n, kind));
	}

	public IDescriptor[] Children
	{
		get { return _children; }
	}

	public bool HasChildren
	{
		get { return _hasChildren; }
	}

	public bool IsExpanded
	{
		get { return _isExpanded; }
		set { _isExpanded = value; }
	}

	public int Depth
	{
		get { return _depth; }
	}

	public IUnitInfo[] Siblings
	{
		get { return _siblings; }
	}

	public IUnitInfo Parent
	{
		get { return _parent; }
	}
}
