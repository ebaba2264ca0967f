/*
 * Defines small value types used while reading and writing symbol data. ScopeFlags is a set of
 * boolean options with copy-and-modify helpers and two presets. GlobalTypeRef and MemberRef are
 * 32-bit references whose top bit marks a global index, while the low 31 bits hold a local value
 * or that index. BinaryExtensions writes and reads both reference types as raw 32-bit values, so
 * the in-memory bits are exactly the serialized form. The invalid value is 0 for GlobalTypeRef and
 * 0x7FFFFFFF for MemberRef.
 */
using System.IO;
using MeldeTia.Tools;

public struct ScopeFlags
{
    public bool IncludeSectionAndFileSymbols;
    public bool IncludeUndefined;
    public bool SkipMappingSymbols;
    public bool NameSectionSymbols;
    public bool Resolved;

    /// <summary>
    /// ScopeFlags is a struct, so the assignment copies it. Each helper returns a modified copy and
    /// leaves the original unchanged.
    /// </summary>
    public ScopeFlags WithoutUndefined()
    {
        var result = this;
        result.IncludeUndefined = false;
        return result;
    }

    public ScopeFlags MarkResolved()
    {
        var result = this;
        result.Resolved = true;
        return result;
    }

    public ScopeFlags WithSectionNames()
    {
        var result = this;
        result.NameSectionSymbols = true;
        return result;
    }

    /// <summary>
    /// Resolved and NameSectionSymbols are false in both presets.
    /// </summary>
    public static readonly ScopeFlags Default = new ScopeFlags { IncludeSectionAndFileSymbols = false, IncludeUndefined = true, SkipMappingSymbols = true };
    public static readonly ScopeFlags Empty = new ScopeFlags { IncludeSectionAndFileSymbols = true, IncludeUndefined = false, SkipMappingSymbols = false };
}

public struct GlobalTypeRef
{
    public uint Value;
    private const uint GlobalFlag = 0x80000000u;

    public static GlobalTypeRef Invalid => invalid;

    /// <summary>
    /// Invalid is 0, so a local value of 0 also counts as invalid.
    /// </summary>
    public bool IsValid => Value != Invalid.Value;

    public bool IsGlobal => (Value & GlobalFlag) != 0;

    public bool IsLocal => IsValid && !IsGlobal;

    internal static GlobalTypeRef FromRaw(uint value) => new GlobalTypeRef { Value = value };

    /// <summary>
    /// The address is truncated to 32 bits. A value with the top bit set cannot be told apart from
    /// a global and becomes Invalid. Example: 0x1000 is local 0x1000, while 0x80001000 is Invalid.
    /// </summary>
    internal static GlobalTypeRef FromAddress(ulong address)
    {
        uint value = (uint)address;
        if ((value & GlobalFlag) != 0)
            return Invalid;
        return new GlobalTypeRef { Value = value };
    }

    /// <summary>
    /// Index 0 and negative indices give Invalid. Example: index 5 gives 0x80000005.
    /// </summary>
    internal static GlobalTypeRef FromIndex(int index)
    {
        if (index <= 0)
            return Invalid;
        return new GlobalTypeRef { Value = GlobalFlag | (uint)index };
    }

    /// <summary>
    /// Returns -1 for local or invalid values.
    /// </summary>
    public int GetGlobalIndex()
    {
        if (IsGlobal)
            return (int)(Value & 0x7FFFFFFFu);
        return -1;
    }

    public override string ToString()
    {
        if (!IsValid)
            return "(invalid)";
        return $"{Value & 0x7FFFFFFFu} " + (IsGlobal ? "(global)" : "(local)");
    }

    private static readonly GlobalTypeRef invalid = FromRaw(0);
}

public struct MemberRef
{
    public uint Value;
    private const uint GlobalFlag = 0x80000000u;

    /// <summary>
    /// Invalid is 0x7FFFFFFF, so here a local value of 0 is valid.
    /// </summary>
    public static MemberRef Invalid => invalid;

    public static MemberRef FromRaw(uint value) => new MemberRef { Value = value };

    /// <summary>
    /// Accepts any index, including 0, and sets the top bit.
    /// </summary>
    public static MemberRef FromGlobalIndex(int index) => new MemberRef { Value = GlobalFlag | (uint)index };

    /// <summary>
    /// The numeric value is truncated to 32 bits. Values with the top bit set become Invalid.
    /// </summary>
    public static MemberRef FromSymbol(UnitHeader.RawEntry.Attribute2.NumericAttributeBase attribute)
    {
        uint value = (uint)attribute.GetNumericValue();
        if ((value & GlobalFlag) != 0)
            return Invalid;
        return new MemberRef { Value = value };
    }

    public bool IsValid => Value != Invalid.Value;

    public bool IsGlobal => (Value & GlobalFlag) != 0 && IsValid;

    /// <summary>
    /// This is also true for Invalid, whose top bit is clear, so check IsValid separately.
    /// </summary>
    public bool IsLocal => (Value & GlobalFlag) == 0;

    public int GetGlobalIndex()
    {
        if (IsGlobal)
            return (int)(Value & 0x7FFFFFFFu);
        return -1;
    }

    public override string ToString()
    {
        if (!IsValid)
            return "(invalid)";
        if (!IsGlobal)
            return $"{Value} (local)";
        return $"{Value & 0x7FFFFFFFu} (global)";
    }

    /// <summary>
    /// Turns a local index into a global one through map. Example: Value 3 with map[3] = 10 becomes
    /// 0x8000000A. Global values stay as they are. If TryGet fails, the value becomes Invalid.
    /// </summary>
    internal void Resolve(int[] map)
    {
        if (IsGlobal)
            return;
        int index = (int)(Value & 0x7FFFFFFFu);
        int mapped;
        if (DataExtensions.TryGet(map, index, out mapped))
        {
            Value = GlobalFlag | (uint)mapped;
            return;
        }
        Value = Invalid.Value;
    }

    private static readonly MemberRef invalid = FromRaw(0x7FFFFFFFu);
}

/// <summary>
/// Every write and read moves the raw 32 bits with no checks, so read values keep whatever flag and
/// index they were saved with.
/// </summary>
internal static class BinaryExtensions
{
    public static void WriteRef(this BinaryWriter writer, MemberRef value) => writer.Write(value.Value);

    public static void WriteRef(this BinaryWriter writer, GlobalTypeRef value) => writer.Write(value.Value);

    public static void WriteRef(this ref BufferWriter writer, MemberRef value) => writer.WriteUInt32(value.Value);

    public static void WriteRef(this ref BufferWriter writer, GlobalTypeRef value) => writer.WriteUInt32(value.Value);

    public static MemberRef ReadMemberRef(this BinaryReader reader) => MemberRef.FromRaw(reader.ReadUInt32());

    public static GlobalTypeRef ReadTypeRef(this BinaryReader reader) => GlobalTypeRef.FromRaw(reader.ReadUInt32());

    public static MemberRef ReadMemberRef(this ref BufferReader reader) => MemberRef.FromRaw(reader.ReadUInt32());

    public static GlobalTypeRef ReadTypeRef(this ref BufferReader reader) => GlobalTypeRef.FromRaw(reader.ReadUInt32());
}
