/*
 * ItemRecord copies its fields from a SourceInfo and, when given a container, appends itself to
 * that container's Children. OutputRule and ComponentInfo bundle regexes, and ComponentInfo
 * compiles its validation pattern once. ImportedBspEntry deletes its value from the current user's
 * registry.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class ItemContainer
{
    public string Name;
    public List<ItemRecord> Children = new List<ItemRecord>();
}

public class ItemBase
{
    public string Source;
    public ImportedBspEntry Owner;
    /// <summary>
    /// Readonly, so it is set only by the container constructor. The other constructors leave it
    /// null.
    /// </summary>
    public readonly ItemContainer Container;

    public ItemBase()
    {
    }

    public ItemBase(ItemContainer container)
    {
        Container = container;
    }

    public ItemBase(string source)
    {
        Source = source;
    }
}

public class ItemRecord : ItemBase
{
    public readonly string Code;
    public readonly string Path;
    public readonly string Summary;
    public readonly string Detail;

    public override string ToString()
    {
        return Summary + " in " + Source;
    }

    public ItemRecord(SourceInfo info, ItemContainer container = null) : base(container)
    {
        // The record joins the container's list before its own fields are filled. A container
        // whose Children list is null is left unchanged.
        if (container != null)
            container.Children?.Add(this);
        Path = info.Entry.Path;
        Code = info.Entry.Code;
        Source = info.Source;
        Summary = info.Entry.Summary;
        Detail = info.Entry.Detail;
    }
}

public class OutputRule
{
    public string Name;
    public Regex MatchRegex;
    public Regex ExcludeRegex;
    public Regex DetectRegex;
    public Regex ReplaceRegex;
    public string[] Arguments;
}

public class ComponentInfo
{
    public string Id;
    public Regex ValidationRegex;
    public ComponentDefinition Definition;

    public string Title
    {
        get
        {
            return Definition?.Title;
        }
    }

    public string Description
    {
        get
        {
            return Definition?.Description;
        }
    }

    public ComponentInfo(string id, ComponentDefinition definition)
    {
        Id = id;
        Definition = definition;
        // The definition is read directly here, so a null definition throws, even though Title and
        // Description use null-conditional access. An invalid pattern throws from the Regex
        // constructor.
        if (definition.ValidationPattern != null)
            ValidationRegex = new Regex(definition.ValidationPattern);
    }
}

public class ImportedBspEntry
{
    public string BspName;
    public string ValueName;

    public void RemoveRegistryValue()
    {
        // The key is opened writable under BspName. If the key does not exist, OpenSubKey returns
        // null and nothing is deleted.
        Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Dravidor\\VisualGDB\\ImportedBSPs\\" + BspName, true)?.DeleteValue(ValueName);
    }
}
