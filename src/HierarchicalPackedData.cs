/*
 * Divides one shared flat list into contiguous bands, each band owning one run of elements. Each
 * new band links to the band created before it, and a band's start offset is the sum of the item
 * counts of all older bands, so the earliest band sits at the front and each later band sits after
 * it. A band stores only its count, so changes to an older band shift the later bands without any
 * bookkeeping. When validation is on, each band also keeps a shadow copy of its items, and every
 * mutation checks all bands against the shared list before and after it runs.
 */
using System.Linq;

using MeldeTia.Collections;

public class SegmentedList<T>
{
    /// <summary>
    /// The most recently created band, which is the head of the chain reached through Parent.
    /// </summary>
    BandBase _FirstBand;
    IReadOnlyList<T> _List;
    /// <summary>
    /// Fixed at construction, and it applies to every band created afterwards.
    /// </summary>
    readonly bool _DoValidation;

    void Validate()
    {
        if(!_DoValidation)
            return;

        // Walks from the newest band back to the oldest, so every band is checked.
        for(var band = _FirstBand;band != null;band = band.Parent)
            band.Validate();
    }

    public SegmentedList(IReadOnlyList<T> list, bool doValidation)
    {
        _List = list;
        _DoValidation = doValidation;
    }


    public IBand<T0> CreateBand<T0>() where T0 : T
    {
        // For example, with band A holding 3 items and then band B created, B's offset is 3, and
        // its items occupy indexes 3 and up.
        var newBand = new Band<T0>(this, _FirstBand, _DoValidation);
        _FirstBand = newBand;
        return newBand;
    }

    abstract class BandBase
    {
        public readonly BandBase Parent;
        protected readonly int depth;
        int _ItemCount;

        public abstract void Validate();
        public int ItemCount
        {
            get => _ItemCount;
            protected set => _ItemCount = value;
        }

        protected BandBase(BandBase parent)
        {
            Parent = parent;
            // 1 for the first band and one more for each band created after it; it is used only in
            // ToString.
            depth = (parent?.depth ?? 0) + 1;
        }
    }

    class Band<T1> : BandBase, IBand<T1> where T1 : T
    {
        readonly SegmentedList<T> _Owner;
        /// <summary>
        /// Shadow copy used only by Validate; it is created only when validation is on, otherwise
        /// it stays null and the ?. calls skip it.
        /// </summary>
        System.Collections.Generic.List<T1> _Items;

        public Band(SegmentedList<T> owner, BandBase parent, bool doValidation) : base(parent)
        {
            _Owner = owner;
            if (doValidation)
                _Items = new System.Collections.Generic.List<T1>();
        }

        public void AddItems(System.Collections.Generic.IEnumerable<T1> items)
        {
            // items is enumerated several times here, for the shadow copy, for the count and for
            // the insert, so it must yield the same elements each time.
            _Owner.Validate();
            _Items?.AddRange(items);
            var offset = GetOffset();
            var itemCount = System.Linq.Enumerable.Count(items);
            // New items go at the end of this band's run. With A holding 3 items and B holding 2,
            // adding to B inserts at 5, while adding 2 to A inserts at 3 and B's offset becomes 5
            // on its own.
            _Owner._List.InsertRange(offset + ItemCount, System.Linq.Enumerable.Cast<T>(items));
            ItemCount += itemCount;
            _Owner.Validate();
        }

        public void ClearItems()
        {
            _Owner.Validate();
            _Items?.Clear();
            var offset = GetOffset();
            // Removes exactly this band's run, from offset up to offset plus ItemCount.
            _Owner._List.RemoveRange(offset, ItemCount);
            ItemCount = 0;
            _Owner.Validate();
        }

        public void RemoveWhere(System.Predicate<T1> filter)
        {
            _Owner.Validate();
            // The matches are gathered into a set before anything is removed, so the band is not
            // enumerated while the shared list is changing.
            var removedItems = MeldeTia.Tools.DataExtensions.ToHashSet<T1>(System.Linq.Enumerable.Where(this, item => filter(item)), null);
            _Items?.RemoveAll(removedItems.Contains);
            _Owner._List.RemoveItems(removedItems);
            // The count falls by the number of distinct matches in the set.
            ItemCount -= removedItems.Count;
            _Owner.Validate();
        }

        /// <summary>
        /// Sums the counts of all older bands. For example, older bands with 4 and 2 items give an
        /// offset of 6.
        /// </summary>
        public int GetOffset()
        {
            var result = 0;
            for (var band = Parent; band != null; band = band.Parent)
                result += band.ItemCount;
            return result;
        }

        public System.Collections.Generic.IEnumerator<T1> GetEnumerator()
        {
            // The offset is computed once when enumeration starts, so changes to any band during
            // enumeration would misplace the reads.
            var offset = GetOffset();
            for (int i = 0; i < ItemCount; i++)
                yield return (T1)_Owner._List[offset + i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public override void Validate()
        {
            if(_Items == null)
                return;

            var offset = GetOffset();
            for (int i = 0; i < ItemCount; i++)
            {
                // Compares the shadow copy with the band's slice of the shared list element by
                // element and throws with the absolute index of the first mismatch.
                if(!System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_Items[i], (T1)_Owner._List[offset + i]))
                    throw new System.InvalidOperationException("Validation failed: item mismatch at index " + (offset + i).ToString());
            }
       }

        /// <summary>
        /// Replaces the shadow copy that Validate compares against; checks still run only when the
        /// owner was created with validation on.
        /// </summary>
        public void SetItems(System.Collections.Generic.List<T1> items)
        {
            _Items = items;
        }

        public override string ToString()
        {
            return $"Band #{depth} with {ItemCount} items";
        }
    }

    public interface IBand<T2> : System.Collections.Generic.IEnumerable<T2> where T2 : T
    {
        void AddItems(System.Collections.Generic.IEnumerable<T2> items);
        void ClearItems();
        void RemoveWhere(System.Predicate<T2> filter);
        int GetOffset();
    }
}
