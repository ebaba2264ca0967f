/*
 * Keeps an on/off flag per document in a dictionary keyed by DocumentPath, and can be filled from
 * or read back as a sequence of DocumentFlag pairs. Also defines a document-plus-location pair and
 * a holder for an array of such pairs.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Documents;

public struct DocumentFlag
{
	public DocumentPath Document;
	public bool Enabled;

	public DocumentFlag(DocumentPath document, bool enabled)
	{
		Document = document;
		Enabled = enabled;
	}
}

public class DocumentFlagMap : IEnumerableSource
{
	Dictionary<DocumentPath, bool> _states = new Dictionary<DocumentPath, bool>();

    public DocumentFlagMap()
    {
	}

	/// <summary>
	/// When the input names the same document twice, the later flag overwrites the earlier one.
	/// </summary>
	public DocumentFlagMap(IEnumerable<DocumentFlag> Flags)
	{
		foreach (var s in Flags)
		{
			_states[s.Document] = s.Enabled;
		}
    }

	/// <summary>
	/// Yields lazily in dictionary order, so changing the map while this is being enumerated makes
	/// the enumeration throw.
	/// </summary>
	public IEnumerable<DocumentFlag> Enumerate()
    {
		foreach (var kv in _states)
			yield return new DocumentFlag(kv.Key, kv.Value);
    }

	public int Count => _states.Count;

	public bool TryGetFile(DocumentPath Path, out bool Enabled)
	{
		return _states.TryGetValue(Path, out Enabled);
	}

	/// <summary>
	/// Adds the document or overwrites its existing flag.
	/// </summary>
	public void SetFlag(DocumentPath Path, bool Enabled)
	{
		_states[Path] = Enabled;
	}

	/// <summary>
	/// Removing a document that is not in the map does nothing.
	/// </summary>
	public void RemoveFlag(DocumentPath Path)
	{
		_states.Remove(Path);
	}
}

public struct DocumentLocation
{
	public DocumentPath Document;
	public IColoredTextSource Location;

	public DocumentLocation(DocumentPath document, IColoredTextSource location)
	{
		Document = document;
		Location = location;
	}
}

public class ItemCollection
{
	readonly DocumentLocation[] _items;

	public DocumentLocation[] Items => _items;

	public ItemCollection(DocumentLocation[] items)
	{
		// Keeps the caller's array itself, so Items returns that same array and changes through
		// either side are shared.
		_items = items;
	}
}
