/*
 * Merges per-file debug types into one deduplicated global list. TypeTable holds one file's types
 * under local references. During ResolveAll it sets a TypeTableBuilder as its parent and enters
 * the builder's local scope, then visits every type before resolving offsets and attaching the
 * builder as resolver. RemapAndClear then rewrites local type references in records or a symbol
 * file to each type's assigned global Offset. The builder groups types by kind, name and hash and
 * then by structural equality, handing out 1-based indices. Its comparer, when it meets a local
 * and a global reference, binds the local type to the global one's offset. ToTypeTable freezes the
 * result into a CompletedTypeTable, which is read and written with a format version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

public class TypeTable : IFactoryProvider
{
    /// <summary>
    /// This is non-null only during ResolveAll; outside it, global references resolve to null.
    /// </summary>
    private IFactoryProvider parent;

    internal DebugType AddType(long address, DebugType type)
    {
        if (_typeTable == null)
            throw new InvalidOperationException("Cannot add new types to a completed type collection");
        // The key comes from the address, so adding a second type at the same address replaces the
        // first in the table.
        var itypeKey = GlobalTypeRef.FromAddress((ulong)address);
        _typeTable[itypeKey] = type;
        type.Attach(this, itypeKey);
        return type;
    }

    public DebugType Create(GlobalTypeRef typeRef)
    {
        //Global type IDs come from the parent collection
        if (typeRef.IsGlobal)
            return parent?.Create(typeRef);
        // An unknown local reference yields the dictionary default, which is null.
        return _typeTable.GetOrDefault(typeRef);
    }

    public IEnumerable<DebugType> Types
    {
        get { return _typeTable.Values; }
    }

    internal void ResolveAll(CompletedTypeTable.TypeTableBuilder builder)
    {
        try
        {
            // The finally block clears parent even when resolution throws, so the builder is not
            // kept beyond this call.
            parent = builder;
            // The count is passed so the builder advances localOffset by this table's size when
            // the scope is disposed.
            using (builder.EnterLocalScope(this, _typeTable.Count))
            {
                // Every type is visited before any type resolves its offsets or gets the builder
                // as resolver.
                foreach (var type in _typeTable.Values)
                    type.Visit(builder);

                DebugType.ResolveContext context = new DebugType.ResolveContext();
                foreach (var type in _typeTable.Values)
                {
                    type.ResolveOffsets(context);
                    type.SetResolver(builder);
                }
            }
        }
        finally
        {
            parent = null;
        }
    }

    internal void RemapAndClear(DebugSymbolFile.DebugRecord[] records)
    {
        // Only local references change. Each becomes the matched type's Offset, or Invalid when
        // the table has no such type, while global references stay as they are.
        for (int i = 0; i < records.Length; i++)
            if (records[i].Type.IsLocal)
            {
                if (this._typeTable.TryGetValue(records[i].Type, out var spec))
                    records[i].Type = spec.Offset;
                else
                    records[i].Type = GlobalTypeRef.Invalid;
            }
        _typeTable.Clear();
    }

    /// <summary>
    /// Passing clear = false keeps the table so further files can be remapped with the same types
    /// before it is emptied.
    /// </summary>
    internal void RemapAndClear(DebugSymbolFile file, bool clear)
    {
        if (file != null)
        {
            for (int s = file.EntryCount, i = 0; i < s; i++)
            {
                var globalKey = file.GetTypeReference(i);
                if (globalKey.IsLocal)
                {
                    if (this._typeTable.TryGetValue(globalKey, out var spec))
                        file.SetTypeReference(i, spec.Offset);
                    else
                        file.SetTypeReference(i, GlobalTypeRef.Invalid);
                }
            }
        }
        if (clear)
            _typeTable.Clear();
    }

    private Dictionary<GlobalTypeRef, DebugType> _typeTable = new Dictionary<GlobalTypeRef, DebugType>();
}


public class CompletedTypeTable : IFactoryProvider
{
    private DebugType[] _globalTypes;

    private const int _c_formatVersion = 1;

    /// <summary>
    /// Type s receives id s+1, so global index 0 names no type.
    /// </summary>
    public CompletedTypeTable(DebugType[] types)
    {
        _globalTypes = types;
        for (int s = 0; s < _globalTypes.Length; s++)
            this._globalTypes[s].Initialize(this, s + 1);
    }

    public void Write(BinaryWriter writer)
    {
        // Read rejects any stream whose first int differs from this version.
        writer.Write(_c_formatVersion);
        writer.Write(this._globalTypes.Length);
        foreach (var type in this._globalTypes)
            type.Save(writer);
    }

    public static CompletedTypeTable Read(BinaryReader reader)
    {
        if (reader.ReadInt32() != _c_formatVersion)
            throw new Exception("Format version mismatch");
        var types = new DebugType[reader.ReadInt32()];
        for (int i = 0; i < types.Length; i++)
            types[i] = DebugType.ReadType(reader);
        return new CompletedTypeTable(types);
    }

    public IEnumerable<DebugType> Types
    {
        get { return this._globalTypes; }
    }

    public DebugType Create(GlobalTypeRef typeRef)
    {
        // Shifts back from 1-based ids. For example, global index 1 returns _globalTypes[0].
        return this._globalTypes.TryGet(typeRef.GetGlobalIndex() - 1);
    }

    internal class TypeTableBuilder : IFactoryProvider
    {
        private List<DebugType> types = new List<DebugType>();
        private readonly TypeEqualityComparer comparer;
        private readonly NamedGroups[] groupsByKind;
        private int RegisterType(DebugType type)
        {
            // Returns the count after Add, which is the 1-based id that CompletedTypeTable later
            // assigns at the same position.
            this.types.Add(type); return this.types.Count;
        }
        private int localOffset;
        private TypeTable localCollection;

        public TypeTableBuilder()
        {
            comparer = new TypeEqualityComparer(this);
            // There is one name-to-group map per kind value 0 to 6. AddOrMatchType returns -1 for
            // any other kind.
            groupsByKind = new NamedGroups[7];
            for (int i = 0; i < groupsByKind.Length; i++)
                groupsByKind[i] = new NamedGroups();
        }

        public DebugType Create(GlobalTypeRef typeRef)
        {
            // Local references resolve only inside an EnterLocalScope block; without one this
            // throws.
            if (typeRef.IsLocal)
            {
                if (this.localCollection == null)
                    throw new Exception("Missing local collection");
                return this.localCollection.Create(typeRef);
            }
            else
                return this.GetTypeByIndex(typeRef);
        }

        public int AddOrMatchType(DebugType type)
        {
            int kind = (int)type.Kind;

            if (kind < 0 || kind >= groupsByKind.Length)
                return -1;

            // Unnamed referencing types group under their target's name, and anything else unnamed
            // groups under "".
            var name = type.Name ?? (type as DebugType.ReferencingType)?.Target?.Name ?? "";
            bool incomplete = type.IsIncomplete;
            var hash = type.ComputeCachedHash(comparer, false);

            var group = groupsByKind[kind].GetOrInsertNew(name);
            // An incomplete type reuses the index of whatever its group already holds. Otherwise
            // it becomes the group's placeholder.
            if (incomplete)
            {
                if (group.HasEntry)
                    return group.FirstEntry.index;
                else
                    return group.AddEntry(type, hash, RegisterType(type), true);
            }

            int index;
            // A complete type arriving in a group that holds only an incomplete placeholder takes
            // over its index, and types[index-1] is swapped so earlier users of that index now see
            // the complete type.
            if (group.IsIncomplete)
            {
                index = group.CompleteIncompleteType(type, hash);
                this.types[index - 1] = type;
                return index;
            }

            // The hash picks the bucket. Inside it, types are compared structurally, and a type
            // that matches none gets a new index in the same bucket.
            if (group.TryGetEntry(hash, out var entry))
            {
                if (entry.TryGetIndex(comparer, type, out index))
                    return index;
                return entry.AddIndex(comparer, type, RegisterType(type));
            }
            else                
                return group.AddEntry(type, hash, RegisterType(type), false);
        }

        public DebugType GetTypeByIndex(GlobalTypeRef typeRef)
        {
            int index = typeRef.GetGlobalIndex();
            return this.types.TryGet(index - 1);
        }

        /// <summary>
        /// Only one local table can be open at a time. Disposal checks that the same table is still
        /// active before closing it.
        /// </summary>
        internal IDisposable EnterLocalScope(TypeTable localTable, int offset)
        {
            if (localCollection != null)
                throw new Exception("Already translating a local type collection");
            localCollection = localTable;
            return new ActionDisposable(() =>
            {
                if (localCollection != localTable)
                    throw new Exception("Unexpected local collection");
                localCollection = null;
                localOffset += offset;
            });
        }

        public CompletedTypeTable ToTypeTable()
        {
            return new CompletedTypeTable(types.ToArray());
        }

        /// <summary>
        /// Holds the types of one kind and name: the first hash bucket inline and others keyed by
        /// their hash value.
        /// </summary>
        private class TypeGroup
        {
            private TypeHash hash;
            private TypeIndexEntry first;
            private bool incomplete;
            private Dictionary<int, TypeIndexEntry> others;

            public int AddEntry(DebugType type, TypeHash typeHash, int index, bool isIncomplete)
            {
                // An incomplete type may only be a group's first entry.
                if (isIncomplete)
                    if (first != null)
                        throw new Exception("Cannot add an incomplete type to a completed type group");

                if (first == null)
                {
                    first = new TypeIndexEntry(type, index);
                    this.incomplete = isIncomplete;
                    hash = typeHash;
                }
                else if (!hash.Equals(typeHash))
                {
                    if (others == null)
                        others = new Dictionary<int, TypeIndexEntry>();
                    others[typeHash.Hash] = new TypeIndexEntry(type, index);
                }

                return index;
            }

            private IEnumerable<TypeIndexEntry> AllEntries
            {
                get {
                    // Lists the first bucket and then the others, dropping a null first.
                    return (this.others?.Values).EnsureNotNull().PrependSlow(first).WhereNotNull(); 
                }
            }

            public override string ToString()
            {
                var entries = AllEntries.ToArray(); 
                return string.Format("({0} groups, {1} types)",entries.Length,  TypeCount);
            }

            public int TypeCount
            {
                get { return AllEntries.Sum(e => e.Count); }
            }

            public int CompleteIncompleteType(DebugType type, TypeHash typeHash)
            {
                // This is allowed only while the group holds just its incomplete placeholder. The
                // placeholder's index is kept, and the new hash replaces the old one.
                if (!incomplete || first == null || others != null)
                    throw new Exception("The type group does not contain an incompelte type");
                hash = typeHash;
                incomplete = false;
                int i = first.index;
                first = new TypeIndexEntry(type, first.index);
                return i;
            }

            public bool TryGetEntry(TypeHash typeHash, out TypeIndexEntry entry)
            {
                // A matching hash selects the inline first bucket, and any other hash goes to the
                // dictionary. An empty group reports false.
                if (typeHash.Hash == hash.Hash)
                    return (entry = first) != null;
                else
                    return (entry = others?.GetOrDefault(typeHash.Hash)) != null;
            }

            public bool HasEntry
            {
                get { return this.first != null; }
            }

            public bool IsIncomplete
            {
                get { return this.incomplete && this.first != null && others == null; }
            }

            public TypeIndexEntry FirstEntry { get { return this.first; } }
        }

        /// <summary>
        /// Holds types that share one hash but are not structurally equal. The first type keeps the
        /// entry's index, and each other type has its own index in a comparer-keyed dictionary.
        /// </summary>
        private class TypeIndexEntry
        {
            public readonly int index;
            private readonly DebugType firstType; 
            private Dictionary<DebugType, int> otherTypes;

            public TypeIndexEntry(DebugType type, int index)
            {
                this.index = index; firstType = type;
            }

            public bool TryGetIndex(IEqualityComparer<DebugType> comparer, DebugType type, out int result)
            {
                if ((firstType != null) && comparer.Equals(type, firstType))
                {
                    result = this.index; return true;
                }

                if (this.otherTypes != null)
                    return this.otherTypes.TryGetValue(type, out result);
                result = 0; return false;
            }

            public int AddIndex(IEqualityComparer<DebugType> comparer, DebugType type, int newIndex)
            {
                if ((otherTypes == null))
                    otherTypes = new Dictionary<DebugType, int>(comparer);
                otherTypes[type] = newIndex; return newIndex;
            }

            public int Count
            {
                // Counts the first type plus the others.
                get { return (this.otherTypes?.Count ?? 0) + 1; }
            }

            public override string ToString()
            {
                return string.Format("({0} types)", this.Count);
            }
        }

        private class NamedGroups : Dictionary<string, TypeGroup>   
        {
        }

        private class TypeEqualityComparer : IEqualityComparer<DebugType>, IRangeComparer
        {
            private TypeTableBuilder owner;

            public TypeEqualityComparer(TypeTableBuilder owner)
            {
                this.owner = owner;
            }

            private int depth;
            
            public bool Equals(DebugType first, DebugType second)
            {
                // A null first argument never compares equal, even to another null.
                if (first == null)
                    return false;
                return first.Equals(second, this);
            }

            public int GetHashCode(DebugType type)
            {
                return type.ComputeCachedHash(this, true).Hash;
            }


            /// <summary>
            /// The ref parameters let a successful local-to-global match rewrite the local
            /// reference into the global one. Invalid references are equal only to other invalid
            /// ones. Two global references are equal by value, and two local references by Equals.
            /// A mixed pair is resolved through the owner and compared by kind, name and structure.
            /// </summary>
            public bool Compare(ref GlobalTypeRef first, ref GlobalTypeRef second)
            {
                if (!first.IsValid || !second.IsValid)
                    return first.IsValid == second.IsValid;

                if (first.IsGlobal && second.IsGlobal)
                    return first.Value == second.Value;
                if (first.IsLocal && second.IsLocal)
                    return first.Equals(second);

                var localType = owner.Create(first.IsLocal ? first : second);
                var globalType = owner.Create(first.IsLocal ? second : first);

                // If either side fails to resolve, the pair is equal only when both are null.
                if (localType == null || globalType == null)
                    return object.ReferenceEquals(localType, globalType);
                if (localType.Kind != globalType.Kind)
                    return false;
                // Matching names where either side is incomplete is enough: the local type adopts
                // the global offset, and if it is complete it is also offered to AddOrMatchType,
                // which can fill an incomplete group.
                if (globalType.Name != null && globalType.Name == localType.Name && (globalType.IsIncomplete || localType.IsIncomplete))
                {
                    localType.SetOffset(globalType.Offset);
                    if (!localType.IsIncomplete)
                        owner.AddOrMatchType(localType);
                }
                else if (!localType.Offset.Equals(globalType.Offset))
                {
                    // Unequal hashes rule out a match without a structural comparison.
                    if (localType.ComputeCachedHash(this, false).Hash != globalType.ComputeCachedHash(this, false).Hash)
                        return false;

                    var context = localType.EnsureCache();
                    var pending = context.pending;
                    // A local type already being compared counts as matching only the same global
                    // type it is pending against. This ends recursion through types that refer
                    // back to themselves.
                    if (pending != null)
                    {
                        if (!pending.Offset.Equals(globalType.Offset))
                        {
                            MarkCollision(globalType, localType);
                            return false;
                        }
                    }
                    else
                    {
                        try
                        {
                            depth++;
                            // Marking the pair as pending before the structural comparison lets
                            // nested Compare calls on the same local type stop at the check above.
                            context.pending = globalType;
                            if (!localType.Equals(globalType, this))
                            {
                                MarkCollision(globalType, localType);
                                return false;
                            }
                        }
                        finally
                        {
                            depth--;
                            // Pending is cleared even if Equals throws, so a failed comparison
                            // does not leave the type marked.
                            context.pending = null;
                        }
                    }

                    // After a structural match, the local type takes the global offset, and later
                    // comparisons between the two take the equal-offset path.
                    localType.SetOffset(globalType.Offset);
                }

                // Rewriting the local reference to the global one lets later comparisons of this
                // pair take the both-global branch.
                if (first.IsLocal && second.IsGlobal)
                    first = second;
                else if (second.IsLocal && first.IsGlobal)
                    second = first;
                return true;
            }

            /// <summary>
            /// Counts one failed match on each side's cache.
            /// </summary>
            private static void MarkCollision(DebugType first, DebugType second)
            {
                second.EnsureCache().IncrementCounter();
                first.EnsureCache().IncrementCounter();
            }
        }
    }
}

/// <summary>
/// Per-type cache built by EnsureCache. It forwards Create to the parent resolver, and the comparer
/// uses pending and counter.
/// </summary>
internal class TypeResolveContext : IFactoryProvider
{
    public DebugType descriptor;
    internal IFactoryProvider parentResolver;
    /// <summary>
    /// This is the global type currently being compared against. It is non-null only while that
    /// comparison runs.
    /// </summary>
    public DebugType pending;

    public DebugType Create(GlobalTypeRef typeRef)
    {
        return parentResolver.Create(typeRef);
    }

    internal void IncrementCounter() { counter++;  }
    /// <summary>
    /// Counts the mismatches recorded by MarkCollision for this type.
    /// </summary>
    internal int counter;

    public TypeResolveContext(DebugType descriptor, IFactoryProvider parentResolver)
    {
        this.descriptor = descriptor;
        this.parentResolver = parentResolver;
    }

    public int? lowerBound, upperBound;
}
