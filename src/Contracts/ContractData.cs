// Data types that the contract files (ESPFetcher.2.cs, Interop.cs) name in their signatures.

public class AnnotationUpdate { }
public class ChunkInfo { }
public class CommandResult { }
public partial class CompletionServices { }
public class ConnectionOptions { }
public class ConversionInput { }
public class CopyResult { }
public class EmitContext { }
public partial class FilterableItems { }
public class FormatOptions { }
public class LineRecord { }
public class MultiFileResult
{
    // One file of a multi-file search (IExtendedSource.Entries).
    public ZalmeZa.Documents.DocumentPath File;
}
public class OptionsData { }
public class RemoteSettings { }
public class SelectionOptions { }
// A symbol search hit (IItemSource.ReadItems); the symbol results window reads it as EditorAwareQueryResult.
public class SourceItem : EditorAwareQueryResult { }
public abstract class StateBase { }
public struct StepKey { }
public struct StreamLength { }

// Watches the symbols built for one compile unit: IRetryPolicy.BeginUnit hands one out per unit
// (SymbolCollectionBuilder disposes it when the unit is done); the DWARF builder reports address ranges to it.
public class SymbolObserver : System.IDisposable
{
    /// <summary>
    /// The base class ignores the ranges; a subclass that needs them overrides this and
    /// OnSymbolFileBuilt.
    /// </summary>
    public virtual void AddRange(ulong start, ulong end)
    {
    }

    /// <summary>Called once the symbol file of the unit is built; ranges is the unit's DW_AT_ranges (null if it has none)</summary>
    public virtual void OnSymbolFileBuilt(DebugSymbolFile file, UnitHeader.RawEntry.Attribute2.NumericAttributeBase ranges)
    {
    }

    /// <summary>
    /// The base class has nothing to release; a subclass that holds resources overrides Dispose.
    /// </summary>
    public virtual void Dispose()
    {
    }
}

public class TableEntry { }
public static partial class ReferenceModel
{
    public partial interface ReferenceRequest { }
}

public static partial class RuleHolder
{
    public partial interface IRuleSource { }
}

public static class Contracts
{
    public interface IEditorContext { }
    public interface IContextSource { }
}

public static partial class SemanticContracts
{
    public interface IDefinition { }
    public interface IDefinitionMarker { }
}

// options is a WatchOptions value (ESPFetcher.2.cs, not in the build yet).
public class SymbolDisplay
{
    public readonly string container;
    public readonly string name;
    public readonly System.Enum options;
    public readonly string suffix;

    public SymbolDisplay(string container, string name, System.Enum options, string suffix)
    {
        this.container = container;
        this.name = name;
        this.options = options;
        this.suffix = suffix;
    }

    /// <summary>
    /// A null container gives the bare name, but an empty one still gets the separator: ("ns::A",
    /// "f") gives "ns::A::f", ("", "f") gives "::f".
    /// </summary>
    public string QualifiedText => container == null ? name : container + "::" + name;

    // The name shown for an outline node.
    public string Text => name;
}
