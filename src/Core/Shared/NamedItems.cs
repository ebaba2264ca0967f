using System.Collections.Generic;

/// <summary>An item of a settings or theme tree, identified by its name.</summary>
public interface INamedItem
{
    string Name { get; }
}

/// <summary>A settings or theme node that holds named items (values or further nodes).</summary>
public interface INodeContainer : INamedItem
{
    IEnumerable<INamedItem> GetChildren();
}
