using System;
using System.Collections.Generic;
using ZalmeZa.Documents;

// The indexable name of a symbol or file in the symbol index: a chain of names (outermost first), each with a
// subtype and an optional qualifier (e.g. an overload signature). SymbolIndex fills it in place (Clear/AddName)
// and stores it as string IDs; the search service reads it back through the short accessors below.
// The flags parameters take AccessFlags/ExtraFlags: Write (2) or Enabled (1) = include the qualifiers.
public struct FileKey
{
    public struct Entry
    {
        public readonly string Identifier;
        public readonly byte Subtype;
        public readonly string Qualifier;

        public Entry(string identifier, byte subtype, string qualifier)
        {
            Identifier = identifier;
            Subtype = subtype;
            Qualifier = qualifier;
        }
    }

    /// <summary>
    /// Null until the first AddName. Clear only resets the count, so slots from _Count on hold
    /// leftover names and are never read.
    /// </summary>
    private Entry[] _Names;
    private int _Count;

    // Number of names (0 = empty key); lowering it leaves the key of the enclosing scope.
    public int NamesUsed
    {
        get => _Count;
        // The value is not checked; only values from 0 to the number of names added since the last
        // Clear give a meaningful key.
        set => _Count = value;
    }

    public Entry this[int index]
    {
        get
        {
            // Checked against _Count rather than the array length, so leftover slots stay hidden.
            if (index < 0 || index >= _Count)
                throw new IndexOutOfRangeException();
            return _Names[index];
        }
    }

    public void Clear()
    {
        _Count = 0;
    }

    public void AddName(string identifier, Enum subtype, string qualifier)
    {
        // Capacity starts at 4 and doubles when full: 4, 8, 16, and so on.
        if (_Names == null)
            _Names = new Entry[4];
        else if (_Count == _Names.Length)
            Array.Resize(ref _Names, _Count * 2);
        // A null subtype is stored as 0; Convert.ToByte throws OverflowException for an enum value
        // outside 0..255.
        _Names[_Count++] = new Entry(identifier, subtype == null ? (byte)0 : Convert.ToByte(subtype), qualifier);
    }

    // The innermost name (the symbol's own name).
    public string ShortName => _Count == 0 ? null : _Names[_Count - 1].Identifier;

    // Full text of the name, e.g. "ns::Class::Method(int)" (AccessFlags.ReadWrite = with qualifiers).
    public string GetIndexableName(Enum flags) => Format(flags, 0x2);

    // A copy that no longer shares storage with this key (the index reuses keys in place).
    public FileKey Clone()
    {
        var copy = new FileKey();
        if (_Count > 0)
        {
            copy._Names = new Entry[_Count];
            // The copy's array is exactly _Count long, so its next AddName resizes it.
            Array.Copy(_Names, copy._Names, _Count);
            copy._Count = _Count;
        }
        return copy;
    }

    // The document a file key stands for.
    public DocumentPath ToDocumentPath()
    {
        var parts = new List<string>();
        for (int i = 0; i < _Count; i++)
            parts.Add(_Names[i].Identifier);
        return new DocumentPath(string.Join("/", parts));
    }

    // Fills a file key from a document path, one name per path component.
    public static bool FromDocumentPath(DocumentPath path, ref FileKey key)
    {
        // Cleared first, so the key is empty whenever this returns false.
        key.Clear();
        if (path.FullPath == null)
            return false;
        string root = path.FullPath.StartsWith("/") ? "/" : null; // ToDocumentPath() gives back rooted Unix paths
        // Both separators split and empty parts are dropped: "/a\b//c" gives "/a", "b", "c", and
        // "/" alone gives no name, so the result is false.
        foreach (var part in path.FullPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
        {
            key.AddName(root + part, null, null);
            root = null;
        }
        return key._Count > 0;
    }

    // The name of a member of this scope.
    public string Combine(string name, Enum flags)
    {
        // This tests bit 1 (Enabled), while GetIndexableName tests bit 2 (Write); an empty key
        // gives the name alone.
        string scope = Format(flags, 0x1);
        return string.IsNullOrEmpty(scope) ? name : scope + "::" + name;
    }

    private string Format(Enum flags, int qualifierBit)
    {
        if (_Count == 0)
            return null;
        // Null flags mean no qualifiers.
        bool withQualifiers = flags != null && (Convert.ToInt32(flags) & qualifierBit) != 0;
        var parts = new string[_Count];
        for (int i = 0; i < _Count; i++)
            parts[i] = _Names[i].Identifier + (withQualifiers ? _Names[i].Qualifier : null);
        return string.Join("::", parts);
    }

    public override string ToString() => GetIndexableName(null);
}
