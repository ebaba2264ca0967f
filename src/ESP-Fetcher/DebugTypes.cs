/*
 * Value types that a debugger front end passes around: memory blocks and sections, address
 * mappings, variable references, stack entries, machine-interface results, breakpoints and
 * execution states, plus argument specifications and keyed items. Most are plain fields. The
 * behaviour lies in size and range arithmetic, address translation, expression building and
 * name-based equality.
 */
using System;
using System.Collections.Generic;

public struct MemoryBlock
{
    public Alignment3 Format;
    public ulong Address;
    public uint Count;
    public uint Size;
    public byte[] Data;
    public int Flags;
    public object Tag;

    public int TotalSize
    {
        get
        {
            // The product is computed in uint and then cast to int. Count 4 and Size 8 give 32.
            return (int)(Count * Size);
        }
    }

    /// <summary>
    /// UnitSize and Caption change only through SetUnit. Until it is called, UnitSize is 0, so
    /// TotalBytes is 0.
    /// </summary>
    public uint UnitSize { get; private set; }

    public string Caption { get; private set; }

    public int TotalBytes
    {
        get
        {
            return (int)(Count * UnitSize);
        }
    }

    public void SetUnit(uint unitSize, string caption)
    {
        UnitSize = unitSize;
        Caption = caption;
    }

    public override string ToString()
    {
        return string.Format("{0} {1}x{2} at 0x{3:x8}", Format, Size, Count, Address);
    }
}

public class ContextException : Exception
{
    public readonly object Payload;

    public ContextException(string message, object payload = null) : base(message)
    {
        Payload = payload;
    }
}

public struct ArgumentSpec
{
    public int Index;
    public bool IsOptional;
    public string[] Values;
    public string Help;
    public ValueSource Source;
    public string Name;
    public bool IsHidden;

    /// <summary>
    /// Fills only Values from the params list and sets every other field to its default, so
    /// ArgumentSpec("a", "b") is valid.
    /// </summary>
    public ArgumentSpec(params string[] values)
    {
        Values = values;
        Index = 0;
        Source = null;
        Help = null;
        Name = null;
        IsOptional = false;
        IsHidden = false;
    }
}

public class ArgumentSet
{
    public List<ArgumentSpec> Items;
    public string Title;
}

public struct CommandEntry
{
    public string Name;
    public BlockKind Handler;

    public CommandEntry(string name, BlockKind handler)
    {
        Name = name;
        Handler = handler;
    }
}

public struct ItemKey
{
    /// <summary>
    /// Equality and hashing use only Name, with null treated as "". Keys that differ only in Code
    /// or Qualifier are equal, and a null Name equals an empty one.
    /// </summary>
    public string Code { get; set; }

    public string Name { get; set; }

    public string Qualifier { get; set; }

    public string QualifierText
    {
        get
        {
            // Gives " (x)" for Qualifier "x", and "" when Qualifier is null or empty.
            if (!string.IsNullOrEmpty(Qualifier))
                return " (" + Qualifier + ")";
            return "";
        }
    }

    public override string ToString()
    {
        return Name;
    }

    public override int GetHashCode()
    {
        return (Name ?? "").GetHashCode();
    }

    public override bool Equals(object obj)
    {
        if (obj is ItemKey)
        {
            ItemKey other = (ItemKey)obj;
            return (Name ?? "").Equals(other.Name ?? "");
        }
        return false;
    }
}

public struct ModuleRef
{
    public string Name;
    public Severity2 Source;
    public string Alias;
    public string Target;

    public ModuleRef(string name, Severity2 source)
    {
        Name = name;
        Source = source;
        Alias = Target = null;
    }
}

public struct MiResult
{
    public string Token;
    public string[] Lines;
    public string[] Extras;

    public bool IsDone
    {
        get
        {
            // True only for the exact result token "^done". "^running" or "^error" give false.
            return Token == "^done";
        }
    }
}

public struct BreakpointInfo
{
    public string Name;
    public ulong Start;
    public ulong End;
    public ulong? Size;
    public ulong Flags;

    public override string ToString()
    {
        return Name;
    }
}

public struct ExecutionState
{
    public string Reason;
    public bool IsStopped;
    public bool IsSignaled;
    public bool IsTerminated;

    public bool HasEvent
    {
        get
        {
            // A terminated state alone does not count as an event.
            return IsStopped || IsSignaled;
        }
    }
}

public class ExpressionNode
{
    public ParameterDef Definition;
    public ValueBinding Value;
    public ExpressionValue[] Children;
}

public struct MemorySection
{
    public IColumnInfo Section;
    public int Index;
    public ulong Start;
    public uint Length;

    public MemorySection(IColumnInfo section, int index, ulong start, uint length)
    {
        Section = section;
        Index = index;
        Start = start;
        Length = length;
    }

    /// <summary>
    /// The end is exclusive. Start 0x1000 and Length 0x100 give 0x1100, which ToString also prints
    /// as the upper bound.
    /// </summary>
    public ulong End
    {
        get
        {
            return Start + Length;
        }
    }

    public override string ToString()
    {
        return string.Format("0x{0:x8}..0x{1:x8}", Start, Start + Length);
    }
}

public struct AddressMapping
{
    public ulong Source;
    public ulong Target;
    public ulong Length;

    public ulong SourceEnd
    {
        get
        {
            return Source + Length;
        }
    }

    public AddressMapping(ulong source, ulong target, ulong length)
    {
        Source = source;
        Target = target;
        Length = length;
    }

    public override string ToString()
    {
        return string.Format("0x{0:x8}..0x{1:x8} => 0x{2:x8}..0x{3:x8}", Source, Source + Length, Target, Target + Length);
    }

    /// <summary>
    /// The range is half-open: Source is inside and SourceEnd is not.
    /// </summary>
    public bool Contains(ulong address)
    {
        return address >= Source && address < SourceEnd;
    }

    /// <summary>
    /// Adding Target - Source relies on unsigned wraparound, so it also works when Target is below
    /// Source. Source 0x8000, Target 0x1000 and address 0x8010 give 0x1010. On a miss the output is
    /// 0.
    /// </summary>
    public bool TryTranslate(ulong address, out ulong translated)
    {
        if (Contains(address))
        {
            translated = address + (Target - Source);
            return true;
        }
        translated = 0;
        return false;
    }
}

public struct VariableRef
{
    public string Symbol;
    public ulong Address;
    public string Type;
    public bool IsPointer;

    public bool IsGlobal
    {
        get
        {
            // Address 0 marks a global symbol. The constructor without an address always produces
            // one.
            return Address == 0;
        }
    }

    public string Expression
    {
        get
        {
            // A global gives "$" + Symbol. Otherwise the result dereferences a pointer at Address:
            // 0x20001000 gives "*((void **)0x20001000)", with the hex padded to at least eight
            // digits.
            if (IsGlobal)
                return "$" + Symbol;
            return string.Format("*((void **)0x{0:x8})", Address);
        }
    }

    public VariableRef(string symbol, string type, bool isPointer = false)
    {
        Symbol = symbol;
        Address = 0;
        Type = type;
        IsPointer = isPointer;
    }

    public VariableRef(string symbol, ulong address, string type, bool isPointer = false)
    {
        Symbol = symbol;
        Address = address;
        Type = type;
        IsPointer = isPointer;
    }

    public override string ToString()
    {
        return Symbol + " => " + Type;
    }
}

public struct StackEntry
{
    public ulong Address;
    public int Level;
    public string[] Arguments;

    public StackEntry(ulong address, int level, params string[] arguments)
    {
        Address = address;
        Level = level;
        Arguments = arguments;
    }
}

public struct ArgumentGroup
{
    /// <summary>
    /// Arguments and Index are fixed at construction, while Name can be changed later.
    /// </summary>
    public readonly IRecordSet[] Arguments;
    public readonly int Index;
    public string Name;

    public ArgumentGroup(string name, IRecordSet[] arguments, int index)
    {
        Arguments = arguments;
        Index = index;
        Name = name;
    }
}

public class TreeNodeInfo
{
    public string Name;
    public TreeNodeInfo[] Children;
    public LabelRecord[] Entries;
}
