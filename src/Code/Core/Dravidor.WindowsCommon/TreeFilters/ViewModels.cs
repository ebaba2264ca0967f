/*
 * Provides the base view model for tree nodes: display name, expansion flag, a filtered-out flag,
 * an owning analyzer and a lazily created child list. Any real change of expansion notifies the
 * owner through Analyze so the flattened view is rebuilt. The child list is created on first
 * access and filled by LoadInitialChildren inside an owner update suspension. NodeContainer
 * exposes the child list publicly. FilterableNode adds case-insensitive name matching and
 * highlight blocks built from the owner's current filter text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Text;

public class NodeBase<T1> : NotifyingModel, IChildContainer<T1>, INamedNode, IExpandable where T1 : class, INamedNode
{
    string _Name;
    ObservableTreeList<T1> _ChildNodes;
    IAnalyzer _Owner;
    int _NodeIndex;
    bool _IsFilteredOut;

    /// <summary>
    /// This is the display name of the node
    /// </summary>
    public virtual string Name
    {
        get { return _Name; }
        set
        {
            if (_Name != value)
            {
                _Name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }
    }

    /// <summary>
    /// Nodes start expanded until told otherwise.
    /// </summary>
    bool _IsExpanded = true;

    public virtual bool IsExpanded
    {
        get
        {
            return _IsExpanded;
        }
        protected set
        {
            SetIsExpandedFromGUIThread(value, ExpandReason.Manual);
        }
    }

    public virtual void SetIsExpandedFromGUIThread(bool value, ExpandReason reason)
    {
        // Only a real change raises the notification and asks the owner to rebuild; with no owner
        // attached only the property event fires.
        if(_IsExpanded != value)
        {
            _IsExpanded = value;
            RaisePropertyChanged("IsExpanded");
            _Owner?.Analyze(new NodeChangeArgs.ExpansionChangeArgs());
        }
    }

    public bool IsHidden => false;

    /// <summary>
    /// Set by the owner's flattening pass to this node's position in the linear array, and used by
    /// GetChildren to fetch the matching NodeInfo.
    /// </summary>
    int INamedNode.NodeIndex
    {
        get { return _NodeIndex; }
        set { _NodeIndex = value; }
    }

    public NodeBase(string name = null)
    {
        _Name = name;
    }

    protected IObservableList<T1> ChildNodes
    {
        get
        {
            if (_ChildNodes == null)
            {
                _ChildNodes = new ObservableTreeList<T1>(_Owner);
                // Loading runs inside a suspension, so adding many children causes at most one
                // rebuild when it ends instead of one per addition.
                using (_Owner?.Begin(false))
                    LoadInitialChildren(_ChildNodes);
            }
            return _ChildNodes;
        }
    }

    IHasState IExpandable.Owner => _Owner;

    protected virtual void LoadInitialChildren(IObservableList<T1> children)
    {
    }

    public virtual bool HasChildren
    {
        get
        {
            // A list that was never created counts as empty, even if LoadInitialChildren would add
            // children.
            var children = _ChildNodes;
            if (children == null)
                return false;
            return children.Any();
        }
    }

    protected virtual bool IsFilteredOutCore()
    {
        return _IsFilteredOut;
    }

    bool INamedNode.IsFilteredOut
    {
        get { return IsFilteredOutCore(); }
        set { _IsFilteredOut = value; }
    }

    internal void Attach(IAnalyzer owner)
    {
        if (ReferenceEquals(owner, _Owner))
            return;
        _Owner = owner;
        // An already created child list follows the new owner; a list not yet created picks up
        // _Owner when it is built.
        _ChildNodes?.SetOwner(owner);
    }

    /// <summary>
    /// The owner's Kind; for FilteredNodeTree this is the text filter's current text.
    /// </summary>
    protected string OwnerFilterText => _Owner?.Kind;

    public override string ToString()
    {
        return _Name;
    }

    void INamedNode.Attach(IAnalyzer owner)
    {
        Attach(owner);
    }

    INamedNode[] INamedNode.GetChildNodes(bool load)
    {
        // With load false an unloaded list gives null rather than forcing a load, which lets
        // filter resets skip subtrees never shown.
        if (!load && _ChildNodes == null)
            return null;
        return ChildNodes.ToArray();
    }

    NodeInfo IExpandable.GetChildren(ExpandState state)
    {
        // The requested state is ignored; the node's flat info is looked up by its index, or a
        // default NodeInfo when detached.
        return _Owner?.GetNode(_NodeIndex) ?? default(NodeInfo);
    }

    protected IEnumerable<T1> GetChildren()
    {
        return _ChildNodes;
    }
}

public class NodeContainer<T1> : NodeBase<T1> where T1 : class, INamedNode
{
    public new IObservableList<T1> ChildNodes => base.ChildNodes;

    public NodeContainer(string name = null)
        : base(name)
    {
    }
}

public class FilterableNode<T1, T2> : NodeBase<T1>, ITextFilterView, INamedNode, IExpandable where T1 : class, INamedNode where T2 : Enum
{
    private readonly T2 _HighlightStyle;

    public new IObservableList<T1> ChildNodes => base.ChildNodes;

    public FilterableNode(T2 highlightStyle, string name = null)
        : base(name)
    {
        _HighlightStyle = highlightStyle;
    }

    public virtual ColoredTextBlockCollection HighlightBlocks
    {
        get
        {
            string filter = OwnerFilterText;
            // No filter text means no highlighting at all.
            if (string.IsNullOrEmpty(filter))
                return null;
            return ColoredTextBlockCollection.HighlightAll<T2>(Name, filter, StringComparison.OrdinalIgnoreCase, _HighlightStyle, null, null);
        }
    }

    public virtual FilterMatch ApplyTextFilter(string text)
    {
        // A name containing the text, ignoring case, yields LogLevel2.None; a null name or no
        // match yields Medium, e.g. "Parser" with "pars" matches.
        if (Name != null && Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            return FilterMatch.FromStatus(LogLevel2.None);
        return FilterMatch.FromStatus(LogLevel2.Medium);
    }
}
