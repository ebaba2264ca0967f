using System;
using System.Collections;
using System.Collections.Generic;

namespace MeldeTia.Collections
{
    /// <summary>
    /// A growable array whose storage is allocated in ranges of <c>rangeSize</c> elements.
    /// Slots can be provided at any index (the gap is filled with default values) and are returned by reference.
    /// The storage (<see cref="_Data"/>) is one flat array, so an element's index is also its index in the buffer.
    /// </summary>
    public class CompactArray<T> : IEnumerable<T>
    {
        protected T[] _Data;
        private int _Length;
        private readonly int _RangeSize;
        private readonly int _InitialRangeCount;
        private readonly int _RangeGrowthRate;

        public CompactArray(int rangeSize = 1024, int initialRangeCount = 4, int rangeGrowthRate = 3)
        {
            _RangeSize = Math.Max(1, rangeSize);
            _InitialRangeCount = Math.Max(1, initialRangeCount);
            _RangeGrowthRate = Math.Max(2, rangeGrowthRate);
            _Data = Array.Empty<T>();
        }

        /// <summary>Number of elements (one past the highest provided slot).</summary>
        public int Length => _Length;
        public int Count => _Length;

        void EnsureCapacity(int required)
        {
            if (required <= _Data.Length)
                return;
            int ranges = _Data.Length == 0 ? _InitialRangeCount : (_Data.Length / _RangeSize) * _RangeGrowthRate;
            long capacity = (long)ranges * _RangeSize;
            while (capacity < required)
                capacity *= _RangeGrowthRate;
            Array.Resize(ref _Data, (int)Math.Min(capacity, Array.MaxLength));
        }

        /// <summary>Makes sure the slot exists (extending <see cref="Length"/>) and returns a reference to it.</summary>
        public ref T ProvideSlot(int index)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            EnsureCapacity(index + 1);
            if (index >= _Length)
                _Length = index + 1;
            return ref _Data[index];
        }

        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_Length)
                    throw new IndexOutOfRangeException();
                return ref _Data[index];
            }
        }

        /// <summary>Returns the element at the index, or the default value if the slot does not exist.</summary>
        public T TryGet(int index)
        {
            if (index < 0 || index >= _Length)
                return default(T);
            return _Data[index];
        }

        public void Add(T value)
        {
            ProvideSlot(_Length) = value;
        }

        public void AddRange(T[] values) => AddRange(values, 0, values.Length);

        public void AddRange(T[] values, int offset, int count)
        {
            if (count <= 0)
                return;
            int start = _Length;
            EnsureCapacity(start + count);
            Array.Copy(values, offset, _Data, start, count);
            _Length = start + count;
        }

        /// <summary>Returns the storage; only the first <see cref="Length"/> elements are meaningful.</summary>
        public T[] GetUnderlyingBuffer() => _Data;

        /// <summary>Empties the array but keeps the allocated storage for reuse.</summary>
        public void ClearPreservingInternalBuffer()
        {
            Array.Clear(_Data, 0, _Length);
            _Length = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _Length; i++)
                yield return _Data[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
