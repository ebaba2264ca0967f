/*
 * Models debug-info types (qualified, pointer, base, function, composite, array and void) as nodes
 * that refer to each other by GlobalTypeRef offsets rather than by object links, turning an offset
 * into an object on demand through the node's resolver. Save writes a kind byte followed by each
 * class's fields from base to derived, and ReadType reads that byte, builds the matching subclass
 * and calls Load, so both sides must keep the same field order. Structural equality and hashing
 * compare offsets through an IRangeComparer. ResolveOffsets and Visit turn local offsets into
 * global ones when types move into a completed table.
 */
using ZalmeZa.ELFParser;
using DwarfConstants = ZalmeZa.ELFParser.DwarfConstants;
using MeldeTia.Tools;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Base of every type node. It keeps the resolver used to turn offsets into other nodes, and its
/// own position as a GlobalTypeRef, which starts out Invalid until Attach, Initialize or Visit
/// assigns one.
/// </summary>
public abstract class DebugType : UnitHeader.IDebugNode
{
    public string Name;
    /// <summary>
    /// Either the table the node belongs to or a TypeResolveContext wrapping that table once
    /// EnsureCache has run; SetResolver keeps the wrapper when it is present.
    /// </summary>
    private IFactoryProvider m_Resolver;
    private GlobalTypeRef m_Offset = GlobalTypeRef.Invalid;

    /// <summary>
    /// Subclasses start from a fixed seed and combine their fields; ViewState chooses how much of
    /// the type takes part, and ComputeCachedHash stores the result per state.
    /// </summary>
    internal abstract TypeHash ComputeHash(IRangeComparer comparer, ViewState state);
    /// <summary>
    /// Structural comparison used for matching types; offsets to other types are compared through
    /// the comparer rather than by raw value.
    /// </summary>
    internal abstract bool Equals(DebugType other, IRangeComparer comparer);

    public abstract int? GetSize();

    internal abstract NodeKind Kind { get; }

    public IFactoryProvider Resolver
    {
        get { return m_Resolver; }
        private set { m_Resolver = value; }
    }
    /// <summary>
    /// Without the Multiline flag a stored non-empty Name is returned directly; otherwise the name
    /// is built, so subclasses can compose names like "const int" or "char *" from their targets.
    /// </summary>
    public string GetName(ParseOptions flags = ParseOptions.None)
    {
        if ((flags & ParseOptions.Multiline) == 0 && !Name.IsNullOrEmpty())
            return Name;
        return BuildName(flags);
    }
    protected virtual string BuildName(ParseOptions flags)
    {
        return Name;
    }
    /// <summary>
    /// Wraps the current resolver in a TypeResolveContext on first call, so hash caches and the
    /// parent resolver live in one object; later calls return the same wrapper. Throws when no
    /// resolver has been set.
    /// </summary>
    internal TypeResolveContext EnsureCache()
    {
        TypeResolveContext dw = Resolver as TypeResolveContext;
        if (dw != null)
            return dw;
        // The old resolver becomes the wrapper's parent, so Create calls still reach the same
        // table.
        Resolver = dw = new TypeResolveContext(this, Resolver ?? throw new Exception("Missing type resolver"));
        return dw;
    }
    public virtual bool IsIncomplete { get { return false; } }

    public GlobalTypeRef Offset
    {
        get { return m_Offset; }
    }
    public TypeRef CreateReference()
    {
        return new TypeRef(this);
    }
    /// <summary>
    /// Sealed to plain reference equality so nodes can be used as dictionary keys by identity;
    /// structural matching goes through the internal Equals overload instead.
    /// </summary>
    public sealed override bool Equals(object other)
    {
        return base.Equals(other);
    }
    public sealed override int GetHashCode()
    {
        return base.GetHashCode();
    }
    /// <summary>
    /// Skips leading QualifiedType records.
    /// </summary>
    public DebugType ResolveTypedef()
    {
        // Starting at this node, each QualifiedType is replaced by its resolved target until a
        // non-qualified node is reached or the target cannot be resolved, in which case the last
        // node reached is returned. Without a resolver the node itself comes back.
        DebugType ret = this;
        if (Resolver != null)
        {
            for (; ; )
            {
                QualifiedType r = ret as QualifiedType;
                if (r == null)
                    break;
                DebugType resolved = Resolver.Create(r.TargetOffset);
                if (resolved == null)
                    break;
                ret = resolved;
            }
        }
        return ret;
    }
    internal void Attach(TypeTable typeTable, GlobalTypeRef offset)
    {
        this.Resolver = typeTable;
        this.m_Offset = offset;
    }
    /// <summary>
    /// When a cache wrapper exists only its parent is replaced, so cached hashes survive a change
    /// of owning table.
    /// </summary>
    internal void SetResolver(IFactoryProvider resolver)
    {
        TypeResolveContext dw = Resolver as TypeResolveContext;
        if (dw != null)
            dw.parentResolver = resolver;
        else
            this.Resolver = resolver;
    }
    /// <summary>
    /// Binds the node to a completed table at the slot index, turning the index into a global
    /// offset.
    /// </summary>
    internal void Initialize(CompletedTypeTable table, int index)
    {
        this.Resolver = table;
        SetOffset(GlobalTypeRef.FromIndex(index));
    }
    /// <summary>
    /// The kind byte goes first so ReadType can choose the subclass before any field is read; a
    /// null Name is stored as an empty string and comes back as null.
    /// </summary>
    internal virtual void Save(BinaryWriter writer)
    {
        writer.Write((byte)Kind);
        writer.Write(Name ?? "");
    }
    internal virtual void Load(BinaryReader reader)
    {
        Name = reader.ReadString().NullIfEmpty();
    }
    public override string ToString() { return Name; }

    /// <summary>
    /// Converts the collection in place through the ref so later calls reuse the list; the
    /// struct-array paths below use EnsureArray instead, and switching between the two copies the
    /// elements each time.
    /// </summary>
    private static List<T1> EnsureList<T1>(ref ICollection<T1> collection)
    {
        List<T1> l = collection as List<T1>;
        if (l == null)
            collection = l = Enumerable.ToList(collection);
        return l;
    }
    /// <summary>
    /// Gives array access so fields of struct elements can be written or passed by ref, which a
    /// List indexer would only return as copies.
    /// </summary>
    private static T1[] EnsureArray<T1>(ref ICollection<T1> collection)
    {
        T1[] l = collection as T1[];
        if (l == null)
            collection = l = Enumerable.ToArray(collection);
        return l;
    }
    /// <summary>
    /// The kind byte here is the one written first by Save, so base Load does not read it again.
    /// Unknown kinds, including NodeKind.Unknown, throw with the byte in hex.
    /// </summary>
    internal static DebugType ReadType(BinaryReader reader)
    {
        NodeKind k = (NodeKind)reader.ReadByte();
        DebugType ret;
        switch (k)
        {
            case NodeKind.Qualified: ret = new QualifiedType(); break;
            case NodeKind.Pointer: ret = new PointerType(); break;
            case NodeKind.Base: ret = new BaseType(); break;
            case NodeKind.Function: ret = new FunctionType(); break;
            case NodeKind.Composite: ret = new CompositeType(); break;
            case NodeKind.Array: ret = new ArrayType(); break;
            case NodeKind.Void: ret = new VoidType(); break;
            default: throw new Exception(string.Format("Invalid type: {0:x2}", (int)k));
        }
        ret.Load(reader);
        return ret;
    }
    public virtual void RemapIndices(int[] map)
    {
    }
    internal virtual void ResolveOffsets(ResolveContext context)
    {
    }
    /// <summary>
    /// Only nodes whose offset is still local get registered; the builder returns the index of a
    /// new or structurally matching entry, which becomes the node's global offset.
    /// </summary>
    internal void Visit(CompletedTypeTable.TypeTableBuilder builder)
    {
        if (m_Offset.IsLocal)
            SetOffset(GlobalTypeRef.FromIndex(builder.AddOrMatchType(this)));
    }
    internal void SetOffset(GlobalTypeRef offset)
    {
        m_Offset = offset;
    }
    /// <summary>
    /// Global offsets are left as they are. A local offset is resolved to its node; if that node
    /// already has a global offset it replaces the local one, and in every other case the reference
    /// is set to Invalid.
    /// </summary>
    protected void FixOffset(ref GlobalTypeRef offset, ResolveContext context)
    {
        if (!offset.IsLocal)
            return;
        DebugType resolved = Resolver?.Create(offset);
        if (resolved != null && resolved.Offset.IsGlobal)
        {
            offset = resolved.Offset;
            return;
        }
        offset = GlobalTypeRef.Invalid;
    }
    /// <summary>
    /// Shown results are cached in lowerBound and hidden results in upperBound of the cache
    /// wrapper, so each state is computed at most once per node until the wrapper is replaced.
    /// </summary>
    internal TypeHash ComputeCachedHash(IRangeComparer comparer, bool shown)
    {
        TypeResolveContext cache = EnsureCache();
        if (shown)
        {
            if (!cache.lowerBound.HasValue)
                cache.lowerBound = ComputeHash(comparer, ViewState.Shown).Hash;
            return TypeHash.FromHash(cache.lowerBound.Value);
        }
        if (!cache.upperBound.HasValue)
            cache.upperBound = ComputeHash(comparer, ViewState.Hidden).Hash;
        return TypeHash.FromHash(cache.upperBound.Value);
    }

    protected internal class ResolveContext
    {
    }

    /// <summary>
    /// Base of the nodes that point at one other type through TargetOffset, which is saved after
    /// the base fields and rewritten by ResolveOffsets.
    /// </summary>
    public abstract class ReferencingType : DebugType
    {
        public GlobalTypeRef TargetOffset;

        internal override void Save(BinaryWriter writer)
        {
            base.Save(writer);
            BinaryExtensions.WriteRef(writer, TargetOffset);
        }
        internal override void Load(BinaryReader reader)
        {
            base.Load(reader);
            TargetOffset = BinaryExtensions.ReadTypeRef(reader);
        }
        internal DebugType Target
        {
            // Resolved on every access; null when there is no resolver or the offset cannot be
            // resolved.
            get { return Resolver?.Create(TargetOffset); }
        }
        internal override void ResolveOffsets(ResolveContext context)
        {
            FixOffset(ref TargetOffset, context);
            base.ResolveOffsets(context);
        }
    }

    public class QualifiedType : ReferencingType
    {
        public TypeQualifier Qualifier;

        /// <summary>
        /// A qualifier adds no storage, so the size is whatever the target reports, or null when
        /// the target is missing.
        /// </summary>
        public override int? GetSize()
        {
            return Target?.GetSize();
        }
        internal override NodeKind Kind
        {
            get { return NodeKind.Qualified; }
        }
        internal override void Save(BinaryWriter writer)
        {
            base.Save(writer);
            writer.Write((byte)Qualifier);
        }
        internal override void Load(BinaryReader reader)
        {
            base.Load(reader);
            Qualifier = (TypeQualifier)reader.ReadByte();
        }
        internal override bool Equals(DebugType other, IRangeComparer context)
        {
            QualifiedType stb = other as QualifiedType;
            return stb != null && Name == stb.Name && context.Compare(ref TargetOffset, ref stb.TargetOffset) && Qualifier == stb.Qualifier;
        }
        /// <summary>
        /// In the shown state the target's hidden cached hash is mixed in as well as the offset, so
        /// two qualifiers over differently shaped targets hash apart even when offsets match.
        /// </summary>
        internal override TypeHash ComputeHash(IRangeComparer comparer, ViewState state)
        {
            TypeHash hc = TypeHash.FromHash(-1433901723);
            hc.Combine(EqualityComparer<string>.Default.GetHashCode(Name));
            if (state == ViewState.Shown)
                hc.Combine(Target?.ComputeCachedHash(comparer, false));
            hc.Combine(TargetOffset, comparer, state);
            hc.Combine(Qualifier.GetHashCode());
            return hc;
        }
        /// <summary>
        /// Falls back to Name when the target cannot be built. The const or volatile prefix is only
        /// added when the IgnoreCase flag is set; otherwise the target's name is returned
        /// unchanged, e.g. Const over "int" gives "const int" only with that flag.
        /// </summary>
        protected override string BuildName(ParseOptions options = ParseOptions.None)
        {
            string s = Resolver?.Create(TargetOffset)?.BuildName(options);
            if (s == null)
                return Name;
            if ((options & ParseOptions.IgnoreCase) != 0)
            {
                switch (Qualifier)
                {
                    case TypeQualifier.Const:
                        return "const " + s;
                    case TypeQualifier.Volatile:
                        return "volatile " + s;
                }
            }
            return s;
        }

        /// <summary>
        /// Stored as one byte by Save, so values must stay below 256.
        /// </summary>
        public enum TypeQualifier : int
        {
            None = 0,
            Const = 1,
            Volatile = 2
        }
    }

    public class PointerType : ReferencingType
    {
        /// <summary>
        /// Pointer width in bytes as read from the debug data; GetSize reports it directly,
        /// whatever the target is.
        /// </summary>
        public int Size;

        public override int? GetSize()
        {
            return Size;
        }
        internal override NodeKind Kind
        {
            get { return NodeKind.Pointer; }
        }
        internal override void Save(BinaryWriter writer)
        {
            base.Save(writer);
            writer.Write(Size);
        }
        internal override void Load(BinaryReader reader)
        {
            base.Load(reader);
            Size = reader.ReadInt32();
        }
        internal override bool Equals(DebugType other, IRangeComparer context)
        {
            PointerType tt = other as PointerType;
            return tt != null && Name == tt.Name && context.Compare(ref TargetOffset, ref tt.TargetOffset) && Size == tt.Size;
        }
        /// <summary>
        /// The shown state hashes the target's hidden cached hash instead of the offset; the hidden
        /// state hashes the offset through the comparer.
        /// </summary>
        internal override TypeHash ComputeHash(IRangeComparer comparer, ViewState state)
        {
            TypeHash hc = TypeHash.FromHash(-1855219454);
            hc.Combine(EqualityComparer<string>.Default.GetHashCode(Name));
            if (state == ViewState.Shown)
                hc.Combine(Target?.ComputeCachedHash(comparer, false));
            else
                hc.Combine(TargetOffset, comparer, state);
            hc.Combine(Size.GetHashCode());
            return hc;
        }
        /// <summary>
        /// Trailing blanks of the target name are trimmed before " *" is appended, so "char" gives
        /// "char *" and a pointer to that gives "char * *".
        /// </summary>
        protected override string BuildName(ParseOptions flags = ParseOptions.None)
        {
            string basic = Resolver?.Create(TargetOffset)?.BuildName(flags);
            if (basic == null)
                return Name;
            return basic.TrimEnd() + " *";
        }
    }

    /// <summary>
    /// Adds an optional byte size, saved as -1 when absent; a stored -1 always reads back as null,
    /// so -1 cannot be kept as a real size.
    /// </summary>
    public abstract class SizedType : DebugType
    {
        private int? m_ByteSize;

        public int? ByteSize
        {
            get { return m_ByteSize; }
            set { m_ByteSize = value; }
        }
        public override bool IsIncomplete
        {
            get { return !ByteSize.HasValue; }
        }
        internal override void Save(BinaryWriter writer)
        {
            base.Save(writer);
            writer.Write(ByteSize.GetValueOrDefault(-1));
        }
        internal override void Load(BinaryReader reader)
        {
            base.Load(reader);
            ByteSize = reader.ReadInt32();
            if (ByteSize == -1)
                ByteSize = null;
        }
    }

    /// <summary>
    /// A leaf type with no target: size, DWARF tag and encoding are stored directly, the last two
    /// as 16-bit values.
    /// </summary>
    public class BaseType : DebugType
    {
        public int? ByteSize;
        public DwarfConstants.dwarf_tag Tag;
        public DwarfConstants.dwarf_encoding Encoding;

        internal override NodeKind Kind
        {
            get { return NodeKind.Base; }
        }
        internal override void Save(BinaryWriter writer)
        {
            base.Save(writer);
            writer.Write(ByteSize.GetValueOrDefault(-1));
            writer.Write((ushort)Tag);
            writer.Write((ushort)Encoding);
        }
        internal override void Load(BinaryReader reader)
        {
            base.Load(reader);
            ByteSize = reader.ReadInt32();
            if (ByteSize == -1)
                ByteSize = null;
            Tag = (DwarfConstants.dwarf_tag)reader.ReadUInt16();
            Encoding = (DwarfConstants.dwarf_encoding)reader.ReadUInt16();
        }
        public override int? GetSize()
        {
            return ByteSize;
        }
        internal override bool Equals(DebugType other, IRangeComparer context)
        {
            BaseType tt = other as BaseType;
            return tt != null && Name == tt.Name && ByteSize == tt.ByteSize && Tag == tt.Tag && Encoding == tt.Encoding;
        }
        internal override TypeHash ComputeHash(IRangeComparer comparer, ViewState state)
        {
            TypeHash hc = TypeHash.FromHash(-650343031);
            hc.Combine(EqualityComparer<string>.Default.GetHashCode(Name));
            hc.Combine(ByteSize.GetHashCode());
            hc.Combine(Tag.GetHashCode());
            hc.Combine(Encoding.GetHashCode());
            return hc;
        }
    }

    /// <summary>
    /// Function signature node; parameters, identity and calling convention are persisted after the
    /// size fields written by SizedType.
    /// </summary>
    public class FunctionType : SizedType
    {
        public const sbyte MaxSignedByte = 127;

        /// <summary>
        /// Starts as a List for AddParameter but becomes an array after Load or any EnsureArray
        /// call.
        /// </summary>
        public ICollection<Parameter2> Parameters = new List<Parameter2>();
        public MemberRef Identity = MemberRef.Invalid;
        public int Convention = -1;

        internal void AddParameter(Parameter2 parameter)
        {
            EnsureList(ref Parameters).Add(parameter);
        }
        public override int? GetSize()
        {
            return ByteSize;
        }
        internal override NodeKind Kind
        {
            get { return NodeKind.Function; }
        }
        internal override void Save(BinaryWriter writer)
        {
            base.Save(writer);
            // A second copy of the byte size follows the one written by SizedType.Save, and Load
            // reads both in the same order.
            writer.Write(ByteSize.GetValueOrDefault(-1));
            BinaryExtensions.WriteRef(writer, Identity);
            writer.Write(Convention);
            writer.Write(Parameters.Count());
            foreach (Parameter2 p in Parameters)
                p.Save(writer);
        }
        internal override void Load(BinaryReader reader)
        {
            base.Load(reader);
            ByteSize = reader.ReadInt32();
            if (ByteSize == -1)
                ByteSize = null;
            Identity = BinaryExtensions.ReadMemberRef(reader);
            Convention = reader.ReadInt32();
            int count = reader.ReadInt32();
            // Parameters are loaded directly into array slots, which works on structs because
            // array elements are variables, not copies.
            Parameter2[] parameters = new Parameter2[count];
            for (int i = 0; i < count; i++)
                parameters[i].Load(reader);
            Parameters = parameters;
        }
        public override void RemapIndices(int[] map)
        {
            base.RemapIndices(map);
            Identity.Resolve(map);
            // Identities inside parameters are resolved through array elements so the changes land
            // in the stored structs.
            Parameter2[] parameters = EnsureArray(ref Parameters);
            for (int i = 0; i < parameters.Length; i++)
                parameters[i].Identity.Resolve(map);
        }
        internal override bool Equals(DebugType other, IRangeComparer context)
        {
            FunctionType tt = other as FunctionType;
            // Both parameter collections are converted to arrays in place before the
            // element-by-element comparison.
            return tt != null && Name == tt.Name && ByteSize == tt.ByteSize
                && Parameter2.AreEquivalent(EnsureArray(ref Parameters), EnsureArray(ref tt.Parameters), context)
                && EqualityComparer<MemberRef>.Default.Equals(Identity, tt.Identity)
                && Convention == tt.Convention;
        }
        /// <summary>
        /// The shown state hashes only the name; the hidden state adds size, identity, convention
        /// and each parameter's hash.
        /// </summary>
        internal override TypeHash ComputeHash(IRangeComparer comparer, ViewState state)
        {
            TypeHash hc = TypeHash.FromHash(-1043059242);
            hc.Combine(EqualityComparer<string>.Default.GetHashCode(Name));
            if (state != ViewState.Shown)
            {
                hc.Combine(ByteSize.GetHashCode());
                hc.Combine(Identity.GetHashCode());
                hc.Combine(Convention.GetHashCode());
                foreach (Parameter2 p in Parameters)
                    hc.Combine(p.ComputeHash(Resolver, comparer, state));
            }
            return hc;
        }
        internal override void ResolveOffsets(ResolveContext context)
        {
            // ref to a struct field needs an array element, so parameters are converted to an
            // array before each Target is rewritten.
            Parameter2[] parameters = EnsureArray(ref Parameters);
            for (int i = 0; i < parameters.Length; i++)
                FixOffset(ref parameters[i].Target, context);
            base.ResolveOffsets(context);
        }

        /// <summary>
        /// One entry of a function signature; when IsBaseClass is set it stands for a base class
        /// rather than a named parameter.
        /// </summary>
        public struct Parameter2
        {
            public string ParamName;
            public int Index;
            public GlobalTypeRef Target;
            public sbyte LeadingQualifier;
            public sbyte TrailingQualifier;
            public MemberRef Identity;
            /// <summary>
            /// Top bit holds IsBaseClass, the next bit IsExplicit, and the low 30 bits a signed
            /// value read through PackedValue.
            /// </summary>
            private int m_Packed;

            private const int BaseClassFlag = int.MinValue;
            private const int ExplicitFlag = 1073741824;
            private const int SignBit = 536870912;
            private const int ValueMask = 1073741823;
            private const int FlagsMask = -1073741824;

            internal void Save(BinaryWriter writer)
            {
                writer.Write(ParamName ?? "");
                writer.Write(Index);
                BinaryExtensions.WriteRef(writer, Target);
                writer.Write(LeadingQualifier);
                writer.Write(TrailingQualifier);
                BinaryExtensions.WriteRef(writer, Identity);
                writer.Write(m_Packed);
            }
            internal void Load(BinaryReader reader)
            {
                ParamName = reader.ReadString().NullIfEmpty();
                Index = reader.ReadInt32();
                Target = BinaryExtensions.ReadTypeRef(reader);
                LeadingQualifier = reader.ReadSByte();
                TrailingQualifier = reader.ReadSByte();
                Identity = BinaryExtensions.ReadMemberRef(reader);
                m_Packed = reader.ReadInt32();
            }
            /// <summary>
            /// The low 30 bits form a signed value whose sign lives in bit 29. Setting -1 stores
            /// all 30 low bits, and reading sees bit 29 and fills the two flag bits, giving -1
            /// again; 5 stores and reads as 5. Values outside -2^29 to 2^29-1 wrap, e.g. 2^29 reads
            /// back as -2^29. The setter keeps the two flag bits.
            /// </summary>
            public int PackedValue
            {
                get
                {
                    int value = m_Packed & ValueMask;
                    if ((value & SignBit) != 0)
                        value |= FlagsMask;
                    return value;
                }
                set
                {
                    m_Packed = (m_Packed & FlagsMask) | (value & ValueMask);
                }
            }
            public bool IsBaseClass
            {
                get { return (m_Packed & BaseClassFlag) != 0; }
                set
                {
                    if (value)
                        m_Packed |= BaseClassFlag;
                    else
                        m_Packed &= ~BaseClassFlag;
                }
            }
            public bool IsExplicit
            {
                get { return (m_Packed & ExplicitFlag) != 0; }
                set
                {
                    if (value)
                        m_Packed |= ExplicitFlag;
                    else
                        m_Packed &= ~ExplicitFlag;
                }
            }
            public override string ToString()
            {
                if (IsBaseClass)
                    return string.Format("(base class #{0})", Target);
                return ParamName;
            }
            internal bool Equals(ref Parameter2 other, IRangeComparer comparer)
            {
                return ParamName == other.ParamName && Index == other.Index && comparer.Compare(ref Target, ref other.Target)
                    && LeadingQualifier == other.LeadingQualifier && TrailingQualifier == other.TrailingQualifier
                    && EqualityComparer<MemberRef>.Default.Equals(Identity, other.Identity) && m_Packed == other.m_Packed;
            }
            /// <summary>
            /// Hashes name, index, both qualifiers, identity and the packed bits; the resolver,
            /// comparer and state are accepted but not used for any field.
            /// </summary>
            internal TypeHash ComputeHash(IFactoryProvider resolver, IRangeComparer comparer, ViewState state)
            {
                TypeHash hc = TypeHash.FromHash(-2099351191);
                hc.Combine(EqualityComparer<string>.Default.GetHashCode(ParamName));
                hc.Combine(Index.GetHashCode());
                hc.Combine(LeadingQualifier.GetHashCode());
                hc.Combine(TrailingQualifier.GetHashCode());
                hc.Combine(Identity.GetHashCode());
                hc.Combine(m_Packed.GetHashCode());
                return hc;
            }
            /// <summary>
            /// Arrays of different length differ; otherwise elements are compared pairwise in
            /// order.
            /// </summary>
            internal static bool AreEquivalent(Parameter2[] left, Parameter2[] right, IRangeComparer comparer)
            {
                if (left.Length != right.Length)
                    return false;
                for (int i = 0; i < right.Length; i++)
                {
                    if (!left[i].Equals(ref right[i], comparer))
                        return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Struct or union style node with an optional own size, an identity, an alignment (-1 when
    /// unset) and named member offsets.
    /// </summary>
    public class CompositeType : ReferencingType
    {
        private int? m_ByteSize;

        public MemberRef Identity = MemberRef.Invalid;
        public int Alignment = -1;
        /// <summary>
        /// Readonly reference, so Load clears and refills this list instead of replacing it.
        /// </summary>
        public readonly List<Member> Members = new List<Member>();

        public int? ByteSize
        {
            get { return m_ByteSize; }
            set { m_ByteSize = value; }
        }
        public override bool IsIncomplete
        {
            get { return !ByteSize.HasValue; }
        }
        /// <summary>
        /// The node's own size wins; without it the size of the type behind TargetOffset is used,
        /// or null if that cannot be resolved.
        /// </summary>
        public override int? GetSize()
        {
            if (ByteSize.HasValue)
                return ByteSize;
            return Resolver?.Create(TargetOffset)?.GetSize();
        }
        internal override NodeKind Kind
        {
            get { return NodeKind.Composite; }
        }
        internal override void Save(BinaryWriter writer)
        {
            base.Save(writer);
            writer.Write(ByteSize.GetValueOrDefault(-1));
            BinaryExtensions.WriteRef(writer, Identity);
            writer.Write(Alignment);
            writer.Write(Members.Count);
            foreach (Member nt in Members)
            {
                // Only each member's name and offset are persisted.
                writer.Write(nt.Name ?? "");
                writer.Write(nt.Offset);
            }
        }
        internal override void Load(BinaryReader reader)
        {
            base.Load(reader);
            ByteSize = reader.ReadInt32();
            if (ByteSize == -1)
                ByteSize = null;
            Identity = BinaryExtensions.ReadMemberRef(reader);
            Alignment = reader.ReadInt32();
            int count = reader.ReadInt32();
            Members.Clear();
            for (int i = 0; i < count; i++)
                Members.Add(new Member { Name = reader.ReadString().NullIfEmpty(), Offset = reader.ReadUInt64() });
        }
        public override void RemapIndices(int[] map)
        {
            base.RemapIndices(map);
            Identity.Resolve(map);
        }
        internal override bool Equals(DebugType other, IRangeComparer context)
        {
            CompositeType tt = other as CompositeType;
            // Members are compared with SequenceEqual, which uses the default struct equality over
            // Name and Offset.
            return tt != null && Name == tt.Name && ByteSize == tt.ByteSize
                && context.Compare(ref TargetOffset, ref tt.TargetOffset)
                && Identity.Equals(tt.Identity) && Alignment == tt.Alignment
                && Members.SequenceEqual(tt.Members);
        }
        /// <summary>
        /// As with functions, the shown state hashes only the name, while the hidden state adds
        /// size, target, identity, alignment and members.
        /// </summary>
        internal override TypeHash ComputeHash(IRangeComparer comparer, ViewState state)
        {
            TypeHash hc = TypeHash.FromHash(-17257215);
            hc.Combine(EqualityComparer<string>.Default.GetHashCode(Name));
            if (state != ViewState.Shown)
            {
                hc.Combine(ByteSize.GetHashCode());
                hc.Combine(TargetOffset, comparer, state);
                hc.Combine(Identity.GetHashCode());
                hc.Combine(Alignment.GetHashCode());
                foreach (Member m in Members)
                    hc.Combine(m.GetHashCode());
            }
            return hc;
        }
        internal override void ResolveOffsets(ResolveContext context)
        {
            FixOffset(ref TargetOffset, context);
            base.ResolveOffsets(context);
        }

        public struct Member
        {
            public string Name;
            public ulong Offset;

            public override string ToString()
            {
                return Name;
            }
        }
    }

    /// <summary>
    /// Array node whose element type is TargetOffset and whose dimensions each carry bounds and
    /// their own type reference.
    /// </summary>
    public class ArrayType : ReferencingType
    {
        public ICollection<Dimension> Dimensions = new List<Dimension>();

        public Dimension GetDimension(int index)
        {
            return EnsureArray(ref Dimensions)[index];
        }
        public void AddDimension(Dimension dimension)
        {
            EnsureList(ref Dimensions).Add(dimension);
        }
        /// <summary>
        /// Element size times every dimension length, e.g. a 4-byte element with bounds 0..9 and
        /// 0..2 gives 4 * 10 * 3 = 120. Null when the element size is unknown; with no dimensions
        /// the element size is returned.
        /// </summary>
        public override int? GetSize()
        {
            int? targetSize = Resolver?.Create(TargetOffset)?.GetSize();
            if (!targetSize.HasValue)
                return null;
            int size = targetSize.Value;
            foreach (Dimension d in Dimensions)
                size *= d.Length;
            return size;
        }
        internal override NodeKind Kind
        {
            get { return NodeKind.Array; }
        }
        internal override void Save(BinaryWriter writer)
        {
            base.Save(writer);
            writer.Write(Dimensions.Count());
            foreach (Dimension d in Dimensions)
            {
                writer.Write(d.LowerBound);
                writer.Write(d.UpperBound);
                BinaryExtensions.WriteRef(writer, d.Target);
            }
        }
        internal override void Load(BinaryReader reader)
        {
            base.Load(reader);
            int count = reader.ReadInt32();
            Dimension[] dimensions = new Dimension[count];
            for (int i = 0; i < count; i++)
                dimensions[i] = new Dimension { LowerBound = reader.ReadInt32(), UpperBound = reader.ReadInt32(), Target = BinaryExtensions.ReadTypeRef(reader) };
            Dimensions = dimensions;
        }
        internal override bool Equals(DebugType other, IRangeComparer context)
        {
            ArrayType tt = other as ArrayType;
            return tt != null && Name == tt.Name && context.Compare(ref TargetOffset, ref tt.TargetOffset)
                && Dimension.AreEquivalent(EnsureArray(ref Dimensions), EnsureArray(ref tt.Dimensions), context);
        }
        internal override TypeHash ComputeHash(IRangeComparer comparer, ViewState state)
        {
            TypeHash hc = TypeHash.FromHash(213370793);
            hc.Combine(EqualityComparer<string>.Default.GetHashCode(Name));
            hc.Combine(TargetOffset, comparer, state);
            foreach (Dimension r in Dimensions)
                hc.Combine(r.ComputeHash(Resolver, comparer, state));
            return hc;
        }
        internal override void ResolveOffsets(ResolveContext context)
        {
            // Dimensions are taken as an array so each Target can be rewritten by ref.
            Dimension[] dimensions = EnsureArray(ref Dimensions);
            for (int i = 0; i < dimensions.Length; i++)
                FixOffset(ref dimensions[i].Target, context);
            base.ResolveOffsets(context);
        }
        /// <summary>
        /// Appends one [length] per dimension in order, e.g. "int" with bounds 0..9 and 0..2
        /// becomes "int[10][3]".
        /// </summary>
        protected override string BuildName(ParseOptions flags = ParseOptions.None)
        {
            string basic = Resolver?.Create(TargetOffset)?.BuildName(flags);
            if (basic == null)
                return Name;
            foreach (Dimension d in Dimensions)
                basic += string.Format("[{0}]", d.Length);
            return basic;
        }

        public struct Dimension
        {
            public int LowerBound;
            public int UpperBound;
            public GlobalTypeRef Target;

            /// <summary>
            /// Inclusive bounds, so 0..9 gives 10; an upper bound below the lower one gives 0
            /// instead of a negative length.
            /// </summary>
            public int Length
            {
                get { return Math.Max(0, UpperBound - LowerBound + 1); }
            }
            internal bool Equals(ref Dimension other, IRangeComparer comparer)
            {
                return LowerBound == other.LowerBound && UpperBound == other.UpperBound && comparer.Compare(ref Target, ref other.Target);
            }
            internal TypeHash ComputeHash(IFactoryProvider resolver, IRangeComparer comparer, ViewState state)
            {
                TypeHash hc = TypeHash.FromHash(1667940474);
                hc.Combine(LowerBound.GetHashCode());
                hc.Combine(UpperBound.GetHashCode());
                hc.Combine(Target, comparer, state);
                return hc;
            }
            internal static bool AreEquivalent(Dimension[] left, Dimension[] right, IRangeComparer comparer)
            {
                if (left.Length != right.Length)
                    return false;
                for (int i = 0; i < right.Length; i++)
                {
                    if (!left[i].Equals(ref right[i], comparer))
                        return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// A type with no storage; GetSize is always null and only the name takes part in equality and
    /// hashing.
    /// </summary>
    public class VoidType : DebugType
    {
        public override int? GetSize() { return null; }
        internal override bool Equals(DebugType other, IRangeComparer context)
        {
            VoidType tt = other as VoidType;
            return tt != null && Name == tt.Name;
        }
        internal override TypeHash ComputeHash(IRangeComparer comparer, ViewState state)
        {
            return TypeHash.FromHash(539060726 + EqualityComparer<string>.Default.GetHashCode(Name));
        }
        internal override NodeKind Kind
        {
            get { return NodeKind.Void; }
        }
    }

    /// <summary>
    /// Written as one byte by Save and read back by ReadType, so the numeric values are part of the
    /// stored format.
    /// </summary>
    internal enum NodeKind : int
    {
        Qualified = 0,
        Pointer = 1,
        Base = 2,
        Function = 3,
        Composite = 4,
        Array = 5,
        Void = 6,
        Unknown = 7
    }
}

/// <summary>
/// Lightweight handle capturing a node's offset and resolver at creation, so the node can be
/// fetched again later through that same resolver.
/// </summary>
public struct TypeRef
{
    private IFactoryProvider m_Resolver;
    private readonly GlobalTypeRef m_Offset;

    public bool IsNull
    {
        get { return !Offset.IsValid; }
    }
    public GlobalTypeRef Offset
    {
        get { return m_Offset; }
    }
    internal TypeRef(DebugType type)
    {
        m_Offset = type.Offset;
        m_Resolver = type.Resolver;
    }
    /// <summary>
    /// Throws when the offset cannot be resolved or the node is not of type T, naming the actual
    /// runtime type in the message.
    /// </summary>
    public T ResolveAs<T>() where T : DebugType
    {
        DebugType resolved = m_Resolver.Create(Offset);
        if (resolved == null)
            throw new Exception("Invalid type offset: " + Offset.ToString());
        T result = resolved as T;
        if (result == null)
            throw new Exception(string.Format("Type at offset {0} is {1}, expected {2}", Offset, resolved.GetType(), typeof(T).Name));
        return result;
    }
}
