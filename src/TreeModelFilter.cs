/*
 * A text filter for named tree nodes that raises both a property change and FilterChanged whenever
 * Text actually changes. Null or empty text matches everything. Nodes that implement
 * ITextFilterView decide for themselves, and other nodes are matched by a case-insensitive
 * substring search on Name, where a miss returns LogLevel2.Medium instead of None.
 */
using System;

using MeldeTia.Trees.Presentable;

public class NodeFilter<T> : NotifyingModel, IFilterable<T> where T : class, INamedNode
{
    string _Text;
    public event System.EventHandler FilterChanged;
    public string Text {
        get {
            return _Text;
        }
        set {
            // Assigning the current value raises nothing, so listeners re-filter only on real
            // changes.
            if (_Text != value) {
                _Text = value;
                RaisePropertyChanged("Text");
                FilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    
    public bool ShowAllNodes => string.IsNullOrEmpty(Text);

    public FilterMatch ApplyFilterToNode(T node)
    {
        if (string.IsNullOrEmpty(Text))
            return FilterMatch.FromStatus(LogLevel2.None);

        if (node is ITextFilterView filterView)
            return filterView.ApplyTextFilter(Text);

        // A null name is treated as empty; since empty Text has already returned, such a node
        // never matches a non-empty filter.
        var name = node.Name ?? "";
        if(name.IndexOf(Text, System.StringComparison.OrdinalIgnoreCase) >= 0)
            return FilterMatch.FromStatus(LogLevel2.None);
        else
            return FilterMatch.FromStatus(LogLevel2.Medium);
    }
}
