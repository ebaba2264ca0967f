using System;
using System.Linq;
using MeldeTia.Tools;

public struct QualifiedTypeName
{
    public NameSegment[] Segments;
    public bool HasSegments => !Segments.IsNullOrEmpty();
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
        int acc = 0;
        foreach (var segment in Segments.EnsureNotNull())
            acc ^= segment.GetHashCode();
        return acc;
    }

    public static bool AreEqual(QualifiedTypeName a1, QualifiedTypeName a2)
    {
       var items1 = a1.Segments;
       var items2 = a2.Segments;
       if (items1?.Length != items2?.Length)
            return false;
        if (items1 == null && items2 == null)
            return true;
        for (int i = 0; i < items1.Length; i++)
            if (NameSegment.AreDifferent(items1[i], items2[i]))
                return false;
        return true;
    }

    public static bool AreNotEqual(QualifiedTypeName a1, QualifiedTypeName a2) => !AreEqual(a1, a2);


    public struct NameSegment
    {
        public string Name;
        public string Kind;
        public string Suffix;
        public int Arity;

        public string TypedName => Kind + " " + Name;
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

        public static bool AreSame(NameSegment a1, NameSegment a2) => (a1.Name == a2.Name && a1.Kind == a2.Kind && a1.Suffix == a2.Suffix && a1.Arity == a2.Arity);
        public static bool AreDifferent(NameSegment a1, NameSegment a2) => !AreSame(a1, a2);
    }
}
