/// <summary>
/// Presents a single item as a fixed-size, read-only list through both IList and IList&lt;T1&gt;.
/// Every member is implemented explicitly, so it is reachable only through one of the interfaces.
/// Count is 1, index 0 returns the item, other indexes throw IndexOutOfRangeException, and every
/// mutating member throws NotSupportedException. Both GetEnumerator methods return a nested
/// enumerator that yields the item once.
/// </summary>
internal sealed class SingleItemList<T1> : System.Collections.IList, System.Collections.Generic.IList<T1>
{
    private readonly T1 _item;

    public SingleItemList(T1 item)
    {
        _item = item;
    }

    #region IEnumerable members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return new SingleItemEnumerator(_item);
    }

    #endregion
    #region ICollection members

    /// <summary>
    /// The count is 1 even when the stored item is null.
    /// </summary>
    int System.Collections.ICollection.Count
    {
        get
        {
            return 1;
        }
    }

    bool System.Collections.ICollection.IsSynchronized
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// The list itself serves as its lock object.
    /// </summary>
    object System.Collections.ICollection.SyncRoot
    {
        get
        {
            return this;
        }
    }

    /// <summary>
    /// Writes the single element at index through Array.SetValue. That call throws if the index is
    /// outside the array or the item cannot be stored in the array's element type.
    /// </summary>
    void System.Collections.ICollection.CopyTo(System.Array array, int index)
    {
        array.SetValue(_item, index);
    }

    #endregion
    #region IList members

    object System.Collections.IList.this[int index]
    {
        get
        {
            // Only index 0 is valid, so list[1] throws IndexOutOfRangeException rather than
            // ArgumentOutOfRangeException.
            if (index != 0)
            {
                throw new System.IndexOutOfRangeException();
            }

            return _item;
        }

        set
        {
            throw new System.NotSupportedException();
        }
    }

    bool System.Collections.IList.IsFixedSize
    {
        get
        {
            return true;
        }
    }

    bool System.Collections.IList.IsReadOnly
    {
        get
        {
            return true;
        }
    }

    int System.Collections.IList.Add(object value)
    {
        throw new System.NotSupportedException();
    }

    void System.Collections.IList.Clear()
    {
        throw new System.NotSupportedException();
    }

    bool System.Collections.IList.Contains(object value)
    {
        // The cast to T1 throws InvalidCastException for an object of another type. For a
        // value-type T1, a null argument fails the unboxing cast.
        return System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_item, (T1)value);
    }

    int System.Collections.IList.IndexOf(object value)
    {
        // The method returns 0 when the default comparer finds the value equal to the item, and -1
        // otherwise.
        if (!System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_item, (T1)value))
        {
            return -1;
        }

        return 0;
    }

    void System.Collections.IList.Insert(int index, object value)
    {
        throw new System.NotSupportedException();
    }

    void System.Collections.IList.Remove(object value)
    {
        throw new System.NotSupportedException();
    }

    void System.Collections.IList.RemoveAt(int index)
    {
        throw new System.NotSupportedException();
    }

    #endregion
    #region IEnumerable<T1> members

    System.Collections.Generic.IEnumerator<T1> System.Collections.Generic.IEnumerable<T1>.GetEnumerator()
    {
        return new SingleItemEnumerator(_item);
    }

    #endregion
    #region ICollection<T1> members

    int System.Collections.Generic.ICollection<T1>.Count
    {
        get
        {
            return 1;
        }
    }

    bool System.Collections.Generic.ICollection<T1>.IsReadOnly
    {
        get
        {
            return true;
        }
    }

    void System.Collections.Generic.ICollection<T1>.Add(T1 item)
    {
        throw new System.NotSupportedException();
    }

    void System.Collections.Generic.ICollection<T1>.Clear()
    {
        throw new System.NotSupportedException();
    }

    bool System.Collections.Generic.ICollection<T1>.Contains(T1 item)
    {
        return System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_item, item);
    }

    void System.Collections.Generic.ICollection<T1>.CopyTo(T1[] array, int arrayIndex)
    {
        // A single assignment copies the item, so an arrayIndex outside the array throws
        // IndexOutOfRangeException.
        array[arrayIndex] = _item;
    }

    bool System.Collections.Generic.ICollection<T1>.Remove(T1 item)
    {
        throw new System.NotSupportedException();
    }

    #endregion
    #region IList<T1> members

    T1 System.Collections.Generic.IList<T1>.this[int index]
    {
        get
        {
            if (index != 0)
            {
                throw new System.IndexOutOfRangeException();
            }

            return _item;
        }

        set
        {
            throw new System.NotSupportedException();
        }
    }

    int System.Collections.Generic.IList<T1>.IndexOf(T1 item)
    {
        // This follows the same equality rule as the non-generic IndexOf, but without a cast.
        if (!System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_item, item))
        {
            return -1;
        }

        return 0;
    }

    void System.Collections.Generic.IList<T1>.Insert(int index, T1 item)
    {
        throw new System.NotSupportedException();
    }

    void System.Collections.Generic.IList<T1>.RemoveAt(int index)
    {
        throw new System.NotSupportedException();
    }

    #endregion
    private sealed class SingleItemEnumerator : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<T1>
    {
        private readonly T1 _item;
        /// <summary>
        /// The flag records whether the one MoveNext that returns true has already happened.
        /// </summary>
        private bool _moved;

        public SingleItemEnumerator(T1 item)
        {
            _item = item;
        }

        #region IEnumerator members

        object System.Collections.IEnumerator.Current
        {
            get
            {
                // Current returns the item in every position, including before MoveNext and after
                // the end.
                return _item;
            }
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            if (!_moved)
            {
                // The first call sets the flag and returns true. Every later call returns false,
                // so foreach sees the item once.
                return _moved = true;
            }

            return false;
        }

        void System.Collections.IEnumerator.Reset()
        {
            // Clearing the flag lets the item be enumerated again.
            _moved = false;
        }

        #endregion
        #region IEnumerator<T1> members

        T1 System.Collections.Generic.IEnumerator<T1>.Current
        {
            get
            {
                return _item;
            }
        }

        #endregion
        #region IDisposable members

        /// <summary>
        /// There is nothing to release.
        /// </summary>
        void System.IDisposable.Dispose()
        {
        }

        #endregion
    }

}
