/*
 * A list of named tree nodes that attaches each inserted node to an owning analyzer and announces
 * each structural change. The mutating members update the backing list and then call OnChanged,
 * which runs the owner's Analyze before raising Changed, so the analyzer sees the new contents
 * before any subscriber does. Every notification is a reload rather than a per-item delta.
 * SetOwner moves the whole list to a new owner by re-attaching the existing children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

internal class ObservableTreeList<T> : IObservableList<T>, IList<T> where T : class, INamedNode
{
    List<T> _List = new List<T>();
    IAnalyzer _Parent;

    public ObservableTreeList(IAnalyzer parent) 
    {
        _Parent = parent;
    }

    public void Sort(Comparison<T> comparison)
    {
        // With no comparison given, nodes are ordered by Name with case-insensitive ordinal
        // comparison.
        if(comparison == null)
            comparison = (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
        _List.Sort(comparison);
        OnChanged(new NodeChangeArgs.ReloadChangeArgs());
    }

    /// <summary>
    /// Attaches the node to the current owner, which may be null, and returns it so it can be used
    /// inline in an insertion.
    /// </summary>
    T FixupNewChild(T newChild)
    {
        newChild.Attach(_Parent);
        return newChild;
    }

    public event EventCallback<IObservableList<T>, NodeChangeArgs> Changed;

    private void OnChanged(NodeChangeArgs eventArgs)
    {
        // The owner is told first, so Changed handlers observe state that Analyze has already
        // processed.
        _Parent?.Analyze(eventArgs);
        Changed?.Invoke(this, eventArgs);
    }

    #region IList<T> Members

    public T this[int index]
    {
        get { return _List[index]; }
        // The new value is attached before it is stored, and a reload is raised even when the same
        // node is assigned again.
        set { _List[index] = FixupNewChild(value); OnChanged(new NodeChangeArgs.ReloadChangeArgs()); }
    }

    #endregion

    #region ICollection<T> Members

    public int Count => _List.Count;

    public bool IsReadOnly => false;

    public void Add(T item) 
    {
        // A null item is ignored without raising any notification.
        if (item == null)
            return;
        _List.Add(FixupNewChild(item));
        OnChanged(new NodeChangeArgs.ReloadChangeArgs());
    }

    public void AddRange<T1>(IEnumerable<T1> items) where T1 : T
    {
        if (items == null)
            return;
        // All items are attached and appended first, and a single reload is raised for the whole
        // batch rather than one per item.
        foreach (var item in items)
        {
            FixupNewChild(item);
            _List.Add(item);
        }
        OnChanged(new NodeChangeArgs.ReloadChangeArgs());
    }

    public void InsertRange<T1>(int index, IEnumerable<T1> items) where T1 : T
    {
        if (items == null)
            return;
        // The sequence is materialized once so it is enumerated only once; copying it into a T[]
        // gives List.InsertRange a sequence of T.
        var array = items.ToArray();
        var typedItems = new T[array.Length];
        for (int i = 0; i < array.Length; i++)
            typedItems[i] = array[i];
        foreach (var newChild in array)
            FixupNewChild(newChild);
        _List.InsertRange(index, typedItems);
        OnChanged(new NodeChangeArgs.ReloadChangeArgs());
    }

    public void Clear() { _List.Clear(); OnChanged(new NodeChangeArgs.ReloadChangeArgs()); }

    public bool Contains(T item) => _List.Contains(item);

    public void CopyTo(T[] array, int arrayIndex) => _List.CopyTo(array, arrayIndex);

    public IEnumerator<T> GetEnumerator() => _List.GetEnumerator();

    #endregion

    public int IndexOf(T item) => _List.IndexOf(item);

    public void Insert(int index, T item)
    {
        // int.MaxValue is treated as "append", so Insert(int.MaxValue, x) puts x at index Count.
        if (index == int.MaxValue)
            index = _List.Count;
        _List.Insert(index, FixupNewChild(item));
        OnChanged(new NodeChangeArgs.ReloadChangeArgs());
    }

    #region ICollection<T> Members


    public bool Remove(T item)
    {
        // Nothing is raised when the item was not in the list.
        if (!_List.Remove(item))
            return false;
        OnChanged(new NodeChangeArgs.ReloadChangeArgs());
        return true;
    }

    #endregion

    #region IList<T> Members

    public void RemoveAt(int index)
    {
        _List.RemoveAt(index);
        OnChanged(new NodeChangeArgs.ReloadChangeArgs());
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _List.GetEnumerator();

    #endregion

    internal void SetOwner(IAnalyzer newParent)
    {
        // Re-setting the same owner is a no-op; otherwise every current child is attached to the
        // new owner, and no Changed notification is raised.
        if (_Parent == newParent)
            return;

        _Parent = newParent;
        foreach (var item in _List)
            FixupNewChild(item);
    }
}
