/*
 * Flattens a tree of nodes into an array of visible nodes, recording a NodeInfo for each slot with
 * depth, sibling position and ancestor-level bits. Rebuilds are requested through
 * IAnalyzer.Analyze or RequestRebuild and run at once unless an UpdateSuspension from Begin is
 * open, in which case the outermost suspension runs one rebuild when it ends. Selection changes
 * are tagged with a source: user, programmatic, or a passed object such as the update scheduler.
 * FilteredNodeTree runs its filters before a rebuild when the structure has changed, marks
 * non-matching nodes as filtered out, and keeps matches and the selection visible by tracking
 * ancestors in an ExpansionStateStore scope. The small types at the end carry filter outcomes,
 * selection sources and change kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Collections;
using MeldeTia.Tools;

public class NodeTreeModel<T1> : NotifyingModel, IHierarchyView<T1>, ILinearTree, IAnalyzer, IHasState where T1 : class, INamedNode
{
    private bool _FilterWasChanged;
    private bool _NodeStructureWasChanged;
    private int _UpdateCount;
    private int _NotificationDepth;
    private int _RebuildDepth;
    private CompactArray<NodeInfo> _NodeInfos;
    private object _State;
    public readonly IObservableList<T1> Nodes;
    T1 _SelectedNode;
    private T1[] _LinearNodeArray;

    public NodeTreeModel()
    {
        Nodes = new ObservableTreeList<T1>(this);
    }

    public T1 SelectedNode
    {
        get { return _SelectedNode; }
        // Selections made by handlers of the LinearNodeCollection notification are tagged
        // Programmatic; all others count as User.
        set => SelectNode(value, _NotificationDepth > 0 ? (ISemanticTreeModel)ProgrammaticSource.Programmatic : UserSource.User);
    }

    public event EventHandler<KeyedEventArgs<T1, ISemanticTreeModel>> SelectionChanged;

    public virtual void SelectNode(T1 selectedNode, ISemanticTreeModel source)
    {
        // Reselecting the same node raises no events.
        if (ReferenceEquals(_SelectedNode, selectedNode))
            return;

        var oldNode = _SelectedNode;
        _SelectedNode = selectedNode;
        RaisePropertyChanged(nameof(SelectedNode));
        SelectionChanged?.Invoke(this, new KeyedEventArgs<T1, ISemanticTreeModel>(selectedNode, source, oldNode));
    }

    /// <summary>
    /// Returns the linear view of the tree, which includes only the nodes visible to accoding to the <b>cumulative</b> filter state
    /// </summary>
    public IEnumerable<INamedNode> LinearNodeCollection => _LinearNodeArray;
    public IEnumerable<T1> TypedLinearNodes => _LinearNodeArray;

    public void MoveSelection(int offset)
    {
        if (_LinearNodeArray == null)
            return;
        // With no selection IndexOf gives -1, so an offset of 1 asks for index 0, the first
        // visible node; if no node is found the selection stays.
        var index = Array.IndexOf(_LinearNodeArray, _SelectedNode);
        var newNode = _LinearNodeArray.TryGet(index + offset);
        if(newNode != null)
            SelectedNode = newNode;
    }

    protected void SetLinearNodes(T1[] nodes)
    {
        _LinearNodeArray = nodes;
        try
        {
            // The depth counter covers only this notification, so a selection change caused by
            // TypedLinearNodes is tagged User.
            _NotificationDepth++;
            RaisePropertyChanged(nameof(LinearNodeCollection));
        }
        finally
        {
            _NotificationDepth--;
        }
        RaisePropertyChanged(nameof(TypedLinearNodes));
    }

    object IHasState.State
    {
        get { return _State; }
        set { _State = value; }
    }

    void IAnalyzer.Analyze(NodeChangeArgs args)
    {
        // Only a reload marks the structure as changed, which is what makes the next rebuild
        // re-run filtering; expansion changes only re-flatten.
        if (args is NodeChangeArgs.ReloadChangeArgs)
            _NodeStructureWasChanged = true;
        RequestRebuild(false);
    }

    protected virtual void OnBeforeRebuild()
    {
    }

    protected virtual void Rebuild()
    {
        // While this is nonzero RequestRebuild returns at once, so expansions made during
        // filtering (scope.Track → SetIsExpandedFromGUIThread → Analyze) do not start a nested
        // rebuild.
        _RebuildDepth++;
        try
        {
            if (_NodeStructureWasChanged)
                OnBeforeRebuild();

            var builder = new LinearNodeBuilder(Nodes.ToArray());
            // Flags are cleared after filtering, so requests made while filters ran are covered by
            // this rebuild.
            _FilterWasChanged = _NodeStructureWasChanged = false;
            _NodeInfos = builder.FlatInfo;
            SetLinearNodes(builder.ToNodeArray());
        }
        finally
        {
            _RebuildDepth--;
        }
    }

    public IDisposable Begin(bool forceUpdate = false)
    {
        return new UpdateSuspension(this, forceUpdate);
    }

    NodeInfo IAnalyzer.GetNode(int index)
    {
        // Unknown indexes, or no rebuild yet, give a default NodeInfo.
        return _NodeInfos?.TryGet(index) ?? default(NodeInfo);
    }

    public virtual string Kind => null;

    protected void RequestRebuild(bool force = false)
    {
        if (_RebuildDepth != 0)
            return;
        // The force flag is recorded before the suspension check so a postponed rebuild still
        // re-runs filtering.
        if (force)
            _NodeStructureWasChanged = true;
        if (_UpdateCount == 0)
        {
            Rebuild();
            return;
        }
        // Inside a suspension the request is only marked; the outermost suspension's Dispose runs
        // the rebuild.
        _FilterWasChanged = true;
    }

    public INamedNode Flatten()
    {
        return SelectedNode;
    }

    private class UpdateSuspension : IDisposable
    {
        private readonly NodeTreeModel<T1> _Context;
        private readonly bool _forceUpdate;

        public UpdateSuspension(NodeTreeModel<T1> context, bool forceUpdate)
        {
            _Context = context;
            _forceUpdate = forceUpdate;
            // Suspensions nest by count; e.g. two nested Begin calls: the inner Dispose takes 2 →
            // 1 and does nothing, the outer one takes 1 → 0 and may rebuild.
            Interlocked.Increment(ref context._UpdateCount);
        }

        public void Dispose()
        {
            // Only the force flag of the suspension that brings the count to zero is checked; no
            // rebuild happens while one is already running.
            if (Interlocked.Decrement(ref _Context._UpdateCount) == 0 && _Context._RebuildDepth == 0)
                if (_Context._FilterWasChanged || _forceUpdate)
                    _Context.Rebuild();
        }
    }

    private class LinearNodeBuilder
    {
        private List<T1> _Nodes = new List<T1>();
        public CompactArray<NodeInfo> FlatInfo = new CompactArray<NodeInfo>(1024, 4, 3);
        private Stack<int> _ParentStack = new Stack<int>();

        public LinearNodeBuilder(T1[] nodes)
        {
            AddNodes(nodes);
        }

        public T1[] ToNodeArray()
        {
            return _Nodes.ToArray();
        }

        private void AddNodes(INamedNode[] nodes)
        {
            // Reset on every call, so the first visible node of each sibling group, not only of
            // the roots, gets IsFirstEnabledRoot.
            bool isFirst = true;
            INamedNode lastVisible = null;
            // A backwards scan finds the last visible sibling up front, so IsLastEnabledSibling is
            // known while walking forwards.
            for (int i = nodes.Length - 1; i >= 0; i--)
            {
                if (!nodes[i].IsHidden && !nodes[i].IsFilteredOut)
                {
                    lastVisible = nodes[i];
                    break;
                }
            }

            foreach (var child in nodes)
            {
                var node = (T1)child;
                if (node.IsHidden || node.IsFilteredOut)
                    continue;

                // The node's array position, stored on the node so GetChildren can find its
                // NodeInfo later.
                int index = _Nodes.Count;
                node.NodeIndex = index;
                FlatInfo.ProvideSlot(index) = new NodeInfo
                {
                    Node = (IExpandable)node,
                    Label = null,
                    HasChildren = node.HasChildren,
                    IsFirstEnabledRoot = isFirst,
                    IsLastEnabledSibling = ReferenceEquals(node, lastVisible),
                    Depth = _ParentStack.Count,
                    IsCollapsed = !node.IsExpanded,
                };

                // For every ancestor that still has later visible siblings, that ancestor's depth
                // is recorded; e.g. an open ancestor at depth 2 sets bit value 4. Depths of 63 and
                // more go to the DeepLevels list instead.
                foreach (int parent in _ParentStack)
                {
                    if (!FlatInfo[parent].IsLastEnabledSibling)
                    {
                        int depth = FlatInfo[parent].Depth;
                        if (depth >= 63)
                        {
                            ref List<int> deepLevels = ref FlatInfo[index].DeepLevels;
                            (deepLevels ?? (deepLevels = new List<int>())).Add(depth);
                        }
                        else
                            FlatInfo[index].LevelBits |= 1ul << depth;
                    }
                }

                isFirst = false;
                _Nodes.Add(node);
                // Only expanded nodes are descended into, and their children are loaded if needed;
                // the stack depth becomes the child's Depth.
                if (node.IsExpanded)
                {
                    _ParentStack.Push(index);
                    AddNodes(node.GetChildNodes(true));
                    _ParentStack.Pop();
                }
            }
        }
    }
}

/// <summary>
/// Holds the filters and filter scope state for FilteredNodeTree.
/// </summary>
public class FilteredNodeTree<T1> : NodeTreeModel<T1> where T1 : class, INamedNode
{
    private readonly NodeFilter<T1> _TextFilter;
    private ExpansionStateStore _ExpansionStore;
    private bool _IsFiltered;
    private IExpansionTracker _FilterScope;
    private int _FilterDepth;
    private List<IFilterable<T1>> _Filters = new List<IFilterable<T1>>();

    public NodeFilter<T1> TextFilter => _TextFilter;

    public ExpansionStateStore ExpansionStore
    {
        get { return _ExpansionStore; }
        set { _ExpansionStore = value; }
    }

    public FilteredNodeTree(bool addTextFilter = true)
    {
        // Without the text filter, TextFilter and Kind are null and no highlighting happens.
        if (addTextFilter)
            AddFilter(_TextFilter = new NodeFilter<T1>());
    }

    public override string Kind => TextFilter?.Text;

    public void AddFilter(IFilterable<T1> filter)
    {
        _Filters.Add(filter);
        filter.FilterChanged += OnFilterChanged;
        // Forced so the next rebuild runs the filter pass and not only re-flattens.
        RequestRebuild(true);
    }

    protected override void OnBeforeRebuild()
    {
        try
        {
            _FilterDepth++;
            base.OnBeforeRebuild();

            // Filters set to show all nodes take no part; if every filter does, the tree is
            // treated as unfiltered.
            var activeFilters = _Filters.Where(f => !f.ShowAllNodes).ToArray();
            IExpansionTracker scope = null;
            if (activeFilters.Length != 0)
            {
                // A fresh scope per pass; matched nodes tracked by it are expanded.
                scope = ExpansionStore?.CreateFilterScope("filters");
                foreach (T1 node in Nodes)
                    ApplyFilters(node, activeFilters, scope, SelectedNode);
                _IsFiltered = true;
            }
            else if (_IsFiltered)
            {
                // When filtering stops, every loaded node is shown again and the selected node's
                // ancestors stay expanded through a new scope.
                ResetFilter(Nodes);
                _IsFiltered = false;
                if (ExpansionStore != null)
                {
                    for (var parent = (SelectedNode as ITreeViewNode)?.Parent2; parent != null; parent = parent.Parent2)
                    {
                        if (scope == null)
                            scope = ExpansionStore?.CreateFilterScope("filters");
                        scope?.Track(parent);
                    }
                }
            }

            // The old scope is released only after the new one is filled, so nodes tracked by both
            // are still held by the new scope and do not collapse.
            ActionDisposable.Dispose(ref _FilterScope);
            _FilterScope = scope;
        }
        finally
        {
            _FilterDepth--;
        }
    }

    private static void ResetFilter<T0>(IEnumerable<T0> nodes) where T0 : class, INamedNode
    {
        if (nodes == null)
            return;

        foreach (var node in nodes)
        {
            node.IsFilteredOut = false;
            // Subtrees never loaded give null and are skipped without loading them.
            ResetFilter(node.GetChildNodes(false));
        }
    }

    private static FilterResult ApplyFilters(T1 node, IFilterable<T1>[] filters, IExpansionTracker scope, T1 selectedNode, bool?[] inheritedResults = null, bool strictMatch = false)
    {
        var results = new bool?[filters.Length];
        if (inheritedResults == null)
            inheritedResults = new bool?[filters.Length];
        else
            inheritedResults = inheritedResults.ToArray();

        int strictCount = 0, lenientCount = 0;
        for (int i = 0; i < filters.Length; i++)
        {
            var match = filters[i].ApplyFilterToNode(node);
            var inherited = inheritedResults[i];
            // A value inherited from an ancestor wins; otherwise this node's outcome is resolved
            // and may be passed on to its descendants.
            results[i] = inherited.HasValue ? inherited : NodeTraversal.ResolveResult(ref inheritedResults[i], match.Outcome);
            if ((match.Options & ParseFlags.Strict) != 0)
                strictCount++;
            if ((match.Options & ParseFlags.Lenient) != 0)
                lenientCount++;
        }

        // Once every filter reports Strict for a node, it and all its descendants are walked
        // without loading children not yet loaded.
        if (strictCount == filters.Length)
            strictMatch = true;

        var result = FilterResult.None;
        foreach (var child in node.GetChildNodes(!strictMatch).EnsureNotNull())
            result |= ApplyFilters((T1)child, filters, scope, selectedNode, inheritedResults, strictMatch);

        bool childMatched = (result & FilterResult.Matched) != 0;
        for (int i = 0; i < results.Length; i++)
        {
            if (!results[i].HasValue)
                results[i] = childMatched;
        }

        bool matched = results.All(r => r.Value);
        node.IsFilteredOut = !matched;
        // A matched node is tracked, and so expanded, only when a descendant asked for its
        // ancestors to be shown.
        if (matched && (result & FilterResult.ShowAncestors) != 0 && scope != null)
        {
            var treeNode = node as ITreeViewNode;
            if (treeNode != null)
                scope.Track(treeNode);
        }

        if (matched)
            result |= FilterResult.Matched;
        // Checked after tracking, so a lenient match expands its matched ancestors but not itself.
        if (lenientCount > 0)
            result |= FilterResult.ShowAncestors;
        // The selected node always asks its matched ancestors to expand, so it stays reachable.
        if (ReferenceEquals(node, selectedNode))
            result |= FilterResult.ShowAncestors | FilterResult.Selected;

        return result;
    }

    private void OnFilterChanged(object sender, EventArgs e)
    {
        RequestRebuild(true);
    }

    [Flags]
    private enum FilterResult
    {
        None = 0,
        Matched = 1,
        ShowAncestors = 2,
        Selected = 4,
    }
}

public struct FilterMatch
{
    /// <summary>
    /// Outcome is fixed at construction; Options can still be changed.
    /// </summary>
    public readonly LogLevel2 Outcome;
    public ParseFlags Options;

    public FilterMatch(LogLevel2 outcome, ParseFlags options = ParseFlags.None)
    {
        Outcome = outcome;
        Options = options;
    }

    public static FilterMatch FromStatus(LogLevel2 status)
    {
        return new FilterMatch(status, ParseFlags.None);
    }
}

public class ProgrammaticSource : ISemanticTreeModel
{
    /// <summary>
    /// Marker passed as the selection source for selections set during linear-list notifications.
    /// </summary>
    public static readonly ProgrammaticSource Programmatic = new ProgrammaticSource();
}

public class UserSource : ISemanticTreeModel
{
    /// <summary>
    /// Marker passed as the selection source for all other SelectedNode assignments.
    /// </summary>
    public static readonly UserSource User = new UserSource();
}

public class NodeChangeArgs : EventArgs
{
    /// <summary>
    /// Sent when a node's expansion changes; it only re-flattens the tree.
    /// </summary>
    public class ExpansionChangeArgs : NodeChangeArgs
    {
    }

    /// <summary>
    /// Marks the node structure as changed, so the next rebuild re-runs filtering.
    /// </summary>
    public class ReloadChangeArgs : NodeChangeArgs
    {
    }
}
