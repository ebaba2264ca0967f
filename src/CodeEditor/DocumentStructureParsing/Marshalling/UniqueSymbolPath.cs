/*
 * Represents a qualified name as an ordered array of NameSegment values that prints with dots.
 * Equality compares the segments in order. Equals treats a null array like an empty one. AreEqual
 * is stricter and compares every field of each segment through NameSegment.AreSame.
 */
using System;
using System.Linq;
using MeldeTia.Tools;

public struct QualifiedTypeName
{
    public NameSegment[] Segments;
    public bool HasSegments => !Segments.IsNullOrEmpty();
    /// <summary>
    /// This is null when Segments is null or empty, since the default segment has no Name.
    /// </summary>
    public string LeafName => Segments?.LastOrDefault().Name;

    public override string ToString() => string.Join(".", Segments.EnsureNotNull().ArraySelect(c => c.ToString()));

    public override bool Equals(object obj)
    {
        if (obj is QualifiedTypeName b)
        {
            return (Segments ?? new NameSegment[0]).SequenceEqual(b.Segments ?? new NameSegment[0]);
        }
        return false;
    }

    public override int GetHashCode()
    {
        // XOR ignores order, so the same segments in a different order hash alike, and null and
        // empty arrays both hash to 0.
        int acc = 0;
        foreach (var segment in Segments.EnsureNotNull())
            acc ^= segment.GetHashCode();
        return acc;
    }

    public static bool AreEqual(QualifiedTypeName left, QualifiedTypeName right)
    {
       var items1 = left.Segments;
       var items2 = right.Segments;
       // A null array against an empty one compares null with 0 and returns false, unlike Equals.
       if (items1?.Length != items2?.Length)
            return false;
        if (items1 == null && items2 == null)
            return true;
        for (int i = 0; i < items1.Length; i++)
            if (NameSegment.AreDifferent(items1[i], items2[i]))
                return false;
        return true;
    }

    public static bool AreNotEqual(QualifiedTypeName left, QualifiedTypeName right) => !AreEqual(left, right);


    public struct NameSegment
    {
        public string Name;
        public string Kind;
        public string Suffix;
        public int Arity;

        public string TypedName => Kind + " " + Name;
        /// <summary>
        /// Kind "class", Name "List", an empty Suffix and Arity 1 give "class List`1".
        /// </summary>
        public string FullDisplay => Kind + " " + Name + Suffix + (Arity == 0 ? "" : $"`{Arity}");

        public NameSegment(SymbolDisplay info, int arity = 0)
        {
            Name = info.name;
            Kind = info.container;
            Suffix = info.suffix;
            Arity = arity;
        }

        public bool IsValid => Name != null || Kind != null;

        public override string ToString() => Name ?? "???";

        public static bool AreSame(NameSegment left, NameSegment right) => (left.Name == right.Name && left.Kind == right.Kind && left.Suffix == right.Suffix && left.Arity == right.Arity);
        public static bool AreDifferent(NameSegment left, NameSegment right) => !AreSame(left, right);
    }
}
