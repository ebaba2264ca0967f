using System.Linq;

using MeldeTia.Collections;

public class SegmentedList<T>
{
    BandBase _FirstBand;
    IReadOnlyList<T> _Factory;
    readonly bool _DoValidation;

    void Validate()
    {
        if(!_DoValidation)
            return;

        for(var band = _FirstBand;band != null;band = band.Parent)
            band.Validate();
    }

    public SegmentedList(IReadOnlyList<T> factory, bool doValidation)
    {
        _Factory = factory;
        _DoValidation = doValidation;
    }


    public IBand<T0> CreateBand<T0>() where T0 : T
    {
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
            depth = (parent?.depth ?? 0) + 1;
        }
    }

    class Band<T1> : BandBase, IBand<T1> where T1 : T
    {
        readonly SegmentedList<T> _Factory;
        System.Collections.Generic.List<T1> _Items;

        public Band(SegmentedList<T> factory, BandBase parent, bool doValidation) : base(parent)
        {
            _Factory = factory;
            if (doValidation)
                _Items = new System.Collections.Generic.List<T1>();
        }

        public void AddItems(System.Collections.Generic.IEnumerable<T1> items)
        {
            _Factory.Validate();
            _Items?.AddRange(items);
            var offset = GetOffset();
            var itemCount = System.Linq.Enumerable.Count(items);
            _Factory._Factory.InsertRange(offset + ItemCount, System.Linq.Enumerable.Cast<T>(items));
            ItemCount += itemCount;
            _Factory.Validate();
        }

        public void ClearItems()
        {
            _Factory.Validate();
            _Items?.Clear();
            var offset = GetOffset();
            _Factory._Factory.RemoveRange(offset, ItemCount);
            ItemCount = 0;
            _Factory.Validate();
        }

        public void RemoveWhere(System.Predicate<T1> filter)
        {
            _Factory.Validate();
            var removedItems = MeldeTia.Tools.DataExtensions.ToHashSet<T1>(System.Linq.Enumerable.Where(this, a => filter(a)), null);
            _Items?.RemoveAll(removedItems.Contains);
            _Factory._Factory.RemoveItems(removedItems);
            ItemCount -= removedItems.Count;
            _Factory.Validate();
        }

        public int GetOffset()
        {
            var result = 0;
            for (var band = Parent; band != null; band = band.Parent)
                result += band.ItemCount;
            return result;
        }

        public System.Collections.Generic.IEnumerator<T1> GetEnumerator()
        {
            var offset = GetOffset();
            for (int i = 0; i < ItemCount; i++)
                yield return (T1)_Factory._Factory[offset + i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public override void Validate()
        {
            if(_Items == null)
                return;

            var offset = GetOffset();
            for (int i = 0; i < ItemCount; i++)
            {
                if(!System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_Items[i], (T1)_Factory._Factory[offset + i]))
                    throw new System.InvalidOperationException("Validation failed: item mismatch at index " + (offset + i).ToString());
            }
       }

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
