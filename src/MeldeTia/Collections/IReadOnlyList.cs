using System.Collections.Generic;

namespace MeldeTia.Collections
{
    /// <summary>
    /// The flat item list behind a <see cref="SegmentedList{T}"/>: the bands read it by index and edit it by ranges.
    /// </summary>
    public interface IReadOnlyList<T> : System.Collections.Generic.IReadOnlyList<T>
    {
        /// <summary>
        /// Only these members edit the list. The rest are inherited read-only members of the system
        /// interface this one shares its name with.
        /// </summary>
        void InsertRange(int index, IEnumerable<T> items);
        void RemoveRange(int index, int count);
        /// <summary>Removes the given items from the list (SegmentedList's RemoveWhere passes the removed set).</summary>
        void RemoveItems<T1>(IEnumerable<T1> removedItems) where T1 : T;
    }
}
