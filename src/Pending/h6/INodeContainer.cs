// Pending (H6): minimal version of the H2 type, with the members the settings files use.
using System.Collections.Generic;

public interface INodeContainer : INamedItem
{
    IEnumerable<INamedItem> GetChildren();
}
