/*
 * Keeps a tree of labelled nodes and a flattened, display-ordered array of the nodes that are
 * enabled and visible. Every change to a NodeList (add, splice, sort, clear, collapse, disable) is
 * reported to the list's listener. For a tree's lists, that listener is the NodeTree, and Process
 * rebuilds LinearNodeCollection and re-applies the owner's selection. BeginUpdate scopes postpone
 * that rebuild, so a batch of changes leads to one rebuild when the outermost scope is disposed.
 * NodeTraversal walks a subtree and sets IsDisabled from a predicate or from one to three
 * LogLevel2 rules, inside such a scope. HideMatching temporarily expands the ancestors of matching
 * nodes and returns a handle that collapses them again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

// ---------------------------------------------------------------------
// Core tree infrastructure: NodeTree, TreeChange, TreeNode, ObservableNode,
// NodeInfo, NodeList and the NodeTraversal helpers.
// ---------------------------------------------------------------------

public class NodeTree : NotifyingModel, IHandler, IHasState
{
    /// <summary>
    /// Root list built with the tree as its listener, so every change below any root reaches
    /// Process through the listener that AttachTo copies down.
    /// </summary>
    public readonly NodeList Roots;
    private IHasSetting _owner;
    /// <summary>
    /// Nesting depth of open BeginUpdate scopes; while above zero, rebuilds and RunOrDefer handlers
    /// are postponed.
    /// </summary>
    private int _suppressInvalidationRequestCount;
    /// <summary>
    /// Flags ORed in by each scope and handed to IndexChanged, then reset to zero by the next
    /// rebuild.
    /// </summary>
    private int _invalidationRequestFlags;
    /// <summary>
    /// Records that a rebuild was asked for while suppressed, so the outermost UpdateScope.Dispose
    /// knows to run one.
    /// </summary>
    private bool _pendingInvalidationRequests;
    /// <summary>
    /// Above zero only while IndexChanged handlers run; a rebuild requested from inside them is
    /// dropped.
    /// </summary>
    private int _changeCount;
    private TreeNode[] _LinearNodeCollection;
    private object _model;
    /// <summary>
    /// Above zero only during SetSelection, which is what IsSyncingSelection reports.
    /// </summary>
    private int _currentNodeTransitionCount;
    /// <summary>
    /// Handlers queued by RunOrDefer; they run after the outermost scope has rebuilt the
    /// collection.
    /// </summary>
    private List<Action> SuppressedInvalidationEvents = new List<Action>();

    public NodeTree(IHasSetting owner)
    {
        _owner = owner;
        Roots = new NodeList((IHandler)this);
    }

    /// <summary>
    /// The returned scope must be disposed; nested scopes only count depth, and just the last
    /// dispose triggers the pending rebuild.
    /// </summary>
    public IDisposable BeginUpdate(int flags = 0)
    {
        return new UpdateScope(this, flags);
    }

    /// <summary>
    /// A null predicate re-enables every node; otherwise a node stays enabled if it matches or has
    /// a matching descendant. The scope turns the many IsDisabled notifications into a single
    /// rebuild.
    /// </summary>
    public void ApplyPredicate(NodeTraversal.NodePredicate predicate)
    {
        using (BeginUpdate(0))
        {
            foreach (TreeNode root in Roots)
            {
                if (predicate != null)
                    NodeTraversal.EnableMatching(root, predicate);
                else
                    NodeTraversal.EnableAll(root);
            }
        }
    }

    /// <summary>
    /// Pre-order walk over every node, collapsed or disabled ones included. It reads Children
    /// directly, so children a pending DetachHandler would add are not produced.
    /// </summary>
    public IEnumerable<TreeNode> AllNodes()
    {
        foreach (var root in Roots.OfType<TreeNode>())
        {
            foreach (var node in EnumerateSubtree(root))
                yield return node;
        }
    }

    private IEnumerable<TreeNode> EnumerateSubtree(TreeNode root)
    {
        yield return root;

        if (root.Children == null)
            yield break;

        foreach (var child in root.Children)
        {
            foreach (var node in EnumerateSubtree(child))
                yield return node;
        }
    }

    /// <summary>
    /// A null rule re-enables everything. With expandMatches, nodes that are enabled only because
    /// of matching descendants are also expanded.
    /// </summary>
    public void ApplyRules(Func<TreeNode, LogLevel2> rule, bool expandMatches = false)
    {
        using (BeginUpdate(0))
        {
            foreach (TreeNode root in Roots)
            {
                if (rule != null)
                    NodeTraversal.ApplyRule(root, rule, expandMatches);
                else
                    NodeTraversal.EnableAll(root);
            }
        }
    }

    /// <summary>
    /// Both rules must pass for a node to stay enabled; the trailing nulls start the walk with no
    /// inherited results.
    /// </summary>
    public void ApplyRules(Func<TreeNode, LogLevel2> firstRule, Func<TreeNode, LogLevel2> secondRule)
    {
        using (BeginUpdate(0))
        {
            foreach (TreeNode root in Roots)
                NodeTraversal.ApplyRule(root, firstRule, secondRule, null, null);
        }
    }

    /// <summary>
    /// Only the roots are checked, not their descendants, and an empty tree counts as not all
    /// enabled.
    /// </summary>
    public bool AreAllEnabled()
    {
        if (Roots.Count == 0)
            return false;

        foreach (var root in Roots.OfType<TreeNode>())
        {
            if (root.IsDisabled)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike the other ApplyRules overloads, the calls are made without a BeginUpdate scope, so
    /// each IsDisabled change reaches Process directly.
    /// </summary>
    public void ApplyRules(Func<TreeNode, LogLevel2> firstRule, Func<TreeNode, LogLevel2> secondRule, Func<TreeNode, LogLevel2> thirdRule)
    {
        foreach (TreeNode root in Roots)
            NodeTraversal.ApplyRule(root, firstRule, secondRule, thirdRule, null, null, null);
    }

    public event Action<int> IndexChanged;

    /// <summary>
    /// Rebuild path reached from Process and from the outermost UpdateScope.Dispose.
    /// </summary>
    private void ProcessPendingInvalidationRequests()
    {
        if (_suppressInvalidationRequestCount > 0)
        {
            _pendingInvalidationRequests = true;
            return;
        }

        //Allow at most one pending refresh
        if (_changeCount > 0)
            return;

        // Takes the accumulated flags and clears them in one step, so flags ORed in later go to
        // the next rebuild.
        int flags = Interlocked.Exchange(ref _invalidationRequestFlags, 0);

        if (IndexChanged != null)
        {
            try
            {
                Interlocked.Increment(ref _changeCount);
                IndexChanged?.Invoke(flags);
            }
            finally
            {
                Interlocked.Decrement(ref _changeCount);
            }
        }

        // The selection is read before the rebuild and written back afterwards, so the owner sees
        // the selected node again after the set of visible nodes has changed.
        var selectedNode = _owner?.Setting;
        var nodes = new List<TreeNode>();
        int newIndex = -1;
        // newIndex receives the position of the selected node in the new array, or stays -1 when
        // it is hidden or disabled.
        Roots.CollectEnabled(nodes, selectedNode, ref newIndex);

        LinearNodeCollection = nodes.ToArray();

        SetSelection(selectedNode);
    }

    /// <summary>
    /// Assigns the owner's Setting while IsSyncingSelection is true; the counter is restored in
    /// finally even if the owner's setter throws. Does nothing without an owner.
    /// </summary>
    public void SetSelection(TreeNode node)
    {
        if (_owner != null)
        {
            _currentNodeTransitionCount++;
            try
            {
                _owner.Setting = node;
            }
            finally
            {
                _currentNodeTransitionCount--;
            }
        }
    }

    public void BindSelection(IHasSetting owner)
    {
        _owner = owner;
    }

    public TreeNode[] LinearNodeCollection
    {
        get => _LinearNodeCollection;
        // Replacing the array first runs the OnLinearNodesChanged hook and then raises the
        // property change.
        private set
        {
            _LinearNodeCollection = value;
            OnLinearNodesChanged();
            RaisePropertyChanged(nameof(LinearNodeCollection));
        }
    }

    protected virtual void OnLinearNodesChanged()
    {
    }

    public object State
    {
        get => _model;
        set => _model = value;
    }

    public bool IsSyncingSelection => _currentNodeTransitionCount != 0;

    /// <summary>
    /// The change object itself is not inspected; any kind of change leads to a full rebuild, or to
    /// a pending one inside a scope.
    /// </summary>
    public void Process(TreeChange change)
    {
        ProcessPendingInvalidationRequests();
    }

    /// <summary>
    /// Moves the selection by offset within the flattened array. For example, a node at index 3
    /// with offset -1 selects index 2. A node not in the array gives IndexOf -1, so offset 1
    /// selects index 0. Targets outside the array are ignored.
    /// </summary>
    protected void SelectOffset(IExpandable node, int offset)
    {
        IExpandable[] nodes = LinearNodeCollection;
        int index = Array.IndexOf<IExpandable>(nodes ?? new IExpandable[0], node) + offset;
        if (index >= 0 && index < (LinearNodeCollection?.Length ?? 0) && _owner != null)
            _owner.Setting = LinearNodeCollection[index];
    }

    /// <summary>
    /// Clear and every Add happen in one scope, so listeners see a single rebuild for the new root
    /// set.
    /// </summary>
    public void SetRoots(TreeNode[] roots)
    {
        using (BeginUpdate(0))
        {
            Roots.Clear();
            foreach (var root in MeldeTia.Tools.DataExtensions.EnsureNotNull<TreeNode>(roots))
                Roots.Add(root);
        }
    }

    /// <summary>
    /// Depth-first over enabled nodes with the current ancestor path on the stack. On a match it
    /// adds the ancestors nearest-first and stops at the first one already recorded, because
    /// everything above it is then already in the set. The matching node itself is not added.
    /// Disabled nodes are skipped together with their subtrees.
    /// </summary>
    private void CollectNodesMatching(NodeList list, Predicate<TreeNode> predicate, Stack<TreeNode> stack, HashSet<TreeNode> restore)
    {
        foreach (var node in list.OfType<TreeNode>())
        {
            if (node.IsDisabled)
                continue;

            if (predicate(node))
            {
                foreach (var n in stack)
                {
                    if (restore.Contains(n))
                        break;

                    restore.Add(n);
                }
            }

            stack.Push(node);
            // ReleaseChildren runs any pending DetachHandler, so children supplied on demand are
            // created and searched too.
            CollectNodesMatching(node.ReleaseChildren(), predicate, stack, restore);
            stack.Pop();
        }
    }

    /// <summary>
    /// Expands each collapsed ancestor of a match and returns a handle whose Dispose collapses them
    /// again. The caller's previous handle is disposed inside the same scope, so undoing old
    /// expansions and applying new ones causes one rebuild.
    /// </summary>
    public IDisposable HideMatching(Predicate<TreeNode> predicate, IDisposable disposable = null)
    {
        var toRestore = new HashSet<TreeNode>();

        CollectNodesMatching(Roots, predicate, new Stack<TreeNode>(), toRestore);

        var toUpdate = new List<FlagRestorer.FlagSnapshot>();
        using (BeginUpdate(0))
        {
            disposable?.Dispose();

            foreach (var n in toRestore)
            {
                if (!n.IsCollapsed)
                    continue;

                n.IsCollapsed = false;
                // The snapshot is taken after the expand, so it holds the version that includes
                // this change.
                toUpdate.Add(new FlagRestorer.FlagSnapshot(n));
            }
        }

        return new FlagRestorer(toUpdate);
    }

    /// <summary>
    /// Outside any scope the handler runs immediately. Inside one, it is queued and runs after the
    /// outermost scope's rebuild, in the order queued.
    /// </summary>
    public void RunOrDefer(Action eventHandler)
    {
        if (_suppressInvalidationRequestCount == 0)
        {
            eventHandler.Invoke();
            return;
        }

        SuppressedInvalidationEvents.Add(eventHandler);
    }

    /// <summary>
    /// Stores a per-tree payload in the State of the node's owning listener. Returns null if the
    /// node is not attached to a listener. If State holds something that is not a T, the factory's
    /// result replaces it.
    /// </summary>
    protected static T GetOrCreatePayload<T>(IExpandable node, Func<T> factory)
        where T : class
    {
        if (node.Owner == null)
            return null;

        T payload = node.Owner.State as T;
        if (payload == null)
            node.Owner.State = payload = factory.Invoke();

        return payload;
    }

    public static NodeList CreateNodeList(IHandler handler)
    {
        return new NodeList(handler);
    }

    private class UpdateScope : IDisposable
    {
        private readonly NodeTree _owner;

        /// <summary>
        /// Flags are ORed without locking; only the depth counter is changed atomically.
        /// </summary>
        public UpdateScope(NodeTree owner, int flags)
        {
            _owner = owner;
            _owner._invalidationRequestFlags |= flags;
            Interlocked.Increment(ref _owner._suppressInvalidationRequestCount);
        }

        public void Dispose()
        {
            // Only the dispose that brings the depth to zero does any work; inner scopes just
            // return.
            if (Interlocked.Decrement(ref _owner._suppressInvalidationRequestCount) != 0)
                return;

            if (_owner._pendingInvalidationRequests)
                _owner.ProcessPendingInvalidationRequests();

            // The queue is copied and cleared before the handlers run, so handlers that call
            // RunOrDefer again run at once instead of changing the list being iterated.
            var events = _owner.SuppressedInvalidationEvents.ToArray();
            _owner.SuppressedInvalidationEvents.Clear();

            foreach (var handler in events)
                handler.Invoke();

            _owner._pendingInvalidationRequests = false;
        }
    }

    private class FlagRestorer : IDisposable
    {
        private List<FlagSnapshot> _toUpdate;

        public FlagRestorer(List<FlagSnapshot> toUpdate)
        {
            _toUpdate = toUpdate;
        }

        public void Dispose()
        {
            foreach (var s in _toUpdate)
                s.Restore();
        }

        /// <summary>
        /// Remembers a node's ChangeVersion at the time HideMatching expanded it.
        /// </summary>
        public struct FlagSnapshot
        {
            private readonly TreeNode _node;
            private readonly int _version;

            public FlagSnapshot(TreeNode node)
            {
                _node = node;
                _version = node.ChangeVersion;
            }

            /// <summary>
            /// Collapses the node only if its version is unchanged. If it was 4 after the expand
            /// and the node has since been collapsed and expanded again (now 6), the current state
            /// is kept.
            /// </summary>
            public void Restore()
            {
                if (_node.ChangeVersion == _version)
                    _node.IsCollapsed = true;
            }
        }
    }
}

/// <summary>
/// Notification passed to IHandler.Process; Node is the affected node, or the owning parent (null
/// for a root list) for clear, sort and range changes.
/// </summary>
public class TreeChange
{
    public TreeNode Node;

    public class ExpandChange : TreeChange
    {
    }

    public class AddChange : TreeChange
    {
    }

    public class ClearChange : TreeChange
    {
    }

    public class DisabledChange : TreeChange
    {
    }

    public class SortChange : TreeChange
    {
    }

    /// <summary>
    /// Index and RemovedCount describe the span of the old child list that was replaced by
    /// Inserted.
    /// </summary>
    public class RangeChange : TreeChange
    {
        public int Index;
        public int RemovedCount;
        public TreeNode[] Inserted;

        public RangeChange(TreeNode node, int index, int removedCount, TreeNode[] inserted)
        {
            this.Node = node;
            this.Index = index;
            this.RemovedCount = removedCount;
            this.Inserted = inserted;
        }
    }
}

/// <summary>
/// A labelled node whose Children list reports changes to the same listener as the list that holds
/// the node. DetachHandler, if set, runs once when the children are first needed.
/// </summary>
public class TreeNode : IExpandable
{
    /// <summary>
    /// The list containing this node; set by AttachTo and used for Parent, the listener and sibling
    /// lookups.
    /// </summary>
    internal NodeList parent;
    public string Label;

    bool _isCollapsed;
    bool _isDisabled;
    int _Level;
    int _Version;
    public readonly NodeList Children;
    public ResultHandler DetachHandler;

    public int Level
    {
        get => _Level;
        private set => _Level = value;
    }

    public TreeNode(string label)
    {
        Label = label;
        Children = new NodeList(this);
    }

    /// <summary>
    /// Builds the row data for display. HasChildren is already true while a DetachHandler is
    /// pending, before any child exists.
    /// </summary>
    NodeInfo IExpandable.GetChildren(ExpandState mode)
    {
        NodeInfo ret = new NodeInfo
        {
            Node = this,
            Label = Label,
            HasChildren = Children.Count > 0 || DetachHandler != null,
            IsFirstEnabledRoot = parent?.FirstEnabledNode == this,
            IsLastEnabledSibling = IsLastEnabledSibling,
            Depth = Level,
            IsCollapsed = IsCollapsed
        };

        // For every ancestor that still has a later enabled sibling, its level is recorded.
        // Ancestors at levels 1 and 3 give LevelBits 0b1010 = 10. Levels from 63 upward go to
        // DeepLevels instead of the bit mask.
        if (mode == ExpandState.Default)
        {
            for (var n = Parent; n != null; n = n.Parent)
            {
                if (!n.IsLastEnabledSibling)
                {
                    int nestedLevel = n.Level;
                    if (nestedLevel >= 63)
                    {
                        if (ret.DeepLevels == null)
                            ret.DeepLevels = new List<int>();
                        ret.DeepLevels.Add(nestedLevel);
                    }
                    else
                    {
                        ret.LevelBits |= 1UL << nestedLevel;
                    }
                }
            }
        }

        return ret;
    }

    public override string ToString()
    {
        return Label;
    }

    public TreeNode Parent
    {
        get => parent?.ParentNode;
    }

    public IEnumerable<TreeNode> Ancestors(bool includeStart)
    {
        for (var node = includeStart ? this : Parent; node != null; node = node.Parent)
            yield return node;
    }

    public int ChangeVersion
    {
        get => _Version;
        private set
        {
            _Version = value;
        }
    }

    /// <summary>
    /// Each real change bumps ChangeVersion, which FlagSnapshot relies on. The listener is notified
    /// before children are released, so children added by the handler produce their own AddChange.
    /// </summary>
    public bool IsCollapsed
    {
        get => _isCollapsed;
        set
        {
            if (_isCollapsed == value)
                return;

            _isCollapsed = value;
            ChangeVersion++;
            if (parent != null && parent.Listener != null)
                parent.Listener.Process(new TreeChange.ExpandChange { Node = this });

            if (!value)
            {
                // Exceptions from the DetachHandler are swallowed so the expand still completes;
                // the handler has already been cleared and does not run again.
                try
                {
                    ReleaseChildren();
                }
                catch (Exception)
                {
                }
            }

            OnIsCollapsedChanged(value);
        }
    }

    protected virtual void OnIsCollapsedChanged(bool collapsed)
    {
    }

    /// <summary>
    /// Runs and clears the pending detach handler, then returns the direct child nodes.
    /// </summary>
    /// <returns>Collection of direct child nodes.</returns>
    public NodeList ReleaseChildren()
    {
        // The exchange clears the handler before it is invoked, so it runs at most once even if
        // two callers race.
        Interlocked.Exchange(ref DetachHandler, null)?.Invoke(this);
        return Children;
    }

    /// <summary>
    /// A change clears the parent list's cached first and last enabled nodes and sends a
    /// DisabledChange.
    /// </summary>
    public virtual bool IsDisabled
    {
        get => _isDisabled;
        set
        {
            if (_isDisabled == value)
                return;

            _isDisabled = value;
            parent?.NotifyDisabledChanged(this, value);
        }
    }

    public bool IsLastEnabledSibling
    {
        get => parent?.LastEnabledNode == this;
    }

    bool IExpandable.IsExpanded => !IsCollapsed;

    void IExpandable.SetIsExpandedFromGUIThread(bool newValue, ExpandReason reason)
    {
        IsCollapsed = !newValue;
    }

    /// <summary>
    /// The owner is the listener of the containing list, normally the NodeTree; it is null while
    /// the node is detached.
    /// </summary>
    IHasState IExpandable.Owner
    {
        get => parent?.Listener;
    }

    private void SetLevelRecursive(int newLevel)
    {
        Level = newLevel;
        foreach (var child in Children)
            child.SetLevelRecursive(newLevel + 1);
    }

    /// <summary>
    /// Copies the listener into this node's Children, which the Listener setter pushes to every
    /// descendant list. Nodes in a root list get level 1, and each child one more than its parent.
    /// </summary>
    internal void AttachTo(NodeList owner)
    {
        Children.Listener = owner.Listener;
        parent = owner;
        SetLevelRecursive((owner.ParentNode?.Level ?? 0) + 1);
    }
}

public class ObservableNode : TreeNode, INotifyPropertyChanged
{
    public ObservableNode(string label) : base(label)
    {
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Value snapshot of one row produced by TreeNode's GetChildren; DeepLevels stays null unless a
/// recorded level is 63 or higher.
/// </summary>
public struct NodeInfo
{
    public IExpandable Node;
    public string Label;
    public bool HasChildren;
    public bool IsFirstEnabledRoot;
    public bool IsLastEnabledSibling;
    public int Depth;
    public bool IsCollapsed;
    public ulong LevelBits;
    public List<int> DeepLevels;
    public int Scratch;

    public override string ToString()
    {
        return Label;
    }
}

/// <summary>
/// Child list of either a tree (listener set, no ParentNode) or a node (ParentNode set, listener
/// inherited on attach). Every change clears the cached first and last enabled nodes and notifies
/// the listener.
/// </summary>
public class NodeList : IList<TreeNode>
{
    internal readonly TreeNode ParentNode;
    private IHandler _listener;
    private bool _firstEnabledValid;
    private bool _lastEnabledValid;
    private TreeNode _firstEnabled;
    private TreeNode _lastEnabled;
    private List<TreeNode> _childNodes = new List<TreeNode>();

    /// <summary>
    /// Computed on first read after an invalidation and cached; null when no child is enabled.
    /// </summary>
    public TreeNode FirstEnabledNode
    {
        get
        {
            if (!_firstEnabledValid)
            {
                _firstEnabled = _childNodes.FirstOrDefault(n => !n.IsDisabled);
                _firstEnabledValid = true;
            }
            return _firstEnabled;
        }
    }

    public TreeNode LastEnabledNode
    {
        get
        {
            if (!_lastEnabledValid)
            {
                _lastEnabled = null;
                for (int i = _childNodes.Count - 1; i >= 0; i--)
                {
                    if (!_childNodes[i].IsDisabled)
                    {
                        _lastEnabled = _childNodes[i];
                        break;
                    }
                }
                _lastEnabledValid = true;
            }
            return _lastEnabled;
        }
    }

    internal NodeList(TreeNode parentNode)
    {
        ParentNode = parentNode;
    }

    public NodeList(IHandler listener)
    {
        _listener = listener;
    }

    internal IHandler Listener
    {
        get => _listener;
        // Assigning replaces the listener of this list and, through the children's lists, of the
        // whole subtree.
        set
        {
            _listener = value;
            foreach (var node in _childNodes)
                node.Children.Listener = value;
        }
    }

    public int IndexOf(TreeNode item)
    {
        return _childNodes.IndexOf(item);
    }

    public void Add(TreeNode item)
    {
        _childNodes.Add(item);
        item.AttachTo(this);
        _firstEnabledValid = _lastEnabledValid = false;
        Listener?.Process(new TreeChange.AddChange { Node = item });
    }

    public void Insert(int index, TreeNode item)
    {
        Splice(index, 0, new TreeNode[] { item });
    }

    public void RemoveAt(int index)
    {
        Splice(index, 1, new TreeNode[0]);
    }

    /// <summary>
    /// Returns false without a notification if the item is absent; otherwise it goes through Splice
    /// and raises a RangeChange.
    /// </summary>
    public bool Remove(TreeNode item)
    {
        int index = _childNodes.IndexOf(item);
        if (index < 0)
            return false;

        RemoveAt(index);
        _firstEnabledValid = _lastEnabledValid = false;
        return true;
    }

    public bool Contains(TreeNode item)
    {
        return _childNodes.Contains(item);
    }

    public void CopyTo(TreeNode[] array, int arrayIndex)
    {
        _childNodes.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Removes removeCount nodes at index, then inserts the new nodes at the same place. Replacing
    /// one element is a splice with count 1 and a single node, as the indexer setter does.
    /// </summary>
    public void Splice(int index, int removeCount, params TreeNode[] inserted)
    {
        _childNodes.RemoveRange(index, removeCount);
        _childNodes.InsertRange(index, inserted);
        foreach (var node in inserted)
            node.AttachTo(this);

        _firstEnabledValid = _lastEnabledValid = false;
        Listener?.Process(new TreeChange.RangeChange(ParentNode, index, removeCount, inserted));
    }

    public TreeNode this[int index]
    {
        get => _childNodes[index];
        set => Splice(index, 1, new TreeNode[] { value });
    }

    public TreeNode TryGetAt(int index)
    {
        return MeldeTia.Tools.DataExtensions.TryGet<TreeNode>(_childNodes, index);
    }

    public void Sort(Comparison<TreeNode> comparison)
    {
        _childNodes.Sort(comparison);
        _firstEnabledValid = _lastEnabledValid = false;
        Listener?.Process(new TreeChange.SortChange { Node = ParentNode });
    }

    public IEnumerator<TreeNode> GetEnumerator()
    {
        return _childNodes.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return _childNodes.GetEnumerator();
    }

    public int Count => _childNodes.Count;

    public bool IsReadOnly => false;

    /// <summary>
    /// Sends a ClearChange carrying ParentNode.
    /// </summary>
    public void Clear()
    {
        _childNodes.Clear();
        _firstEnabledValid = _lastEnabledValid = false;
        _listener?.Process(new TreeChange.ClearChange { Node = ParentNode });
    }

    /// <summary>
    /// Appends enabled nodes in pre-order and descends only into expanded ones; disabled nodes hide
    /// their whole subtree. If roots A and B are enabled, A is expanded with enabled child C, and C
    /// is selected, the result is A, C, B and selectedIndex is 1.
    /// </summary>
    public void CollectEnabled(List<TreeNode> nodes, TreeNode selectedNode, ref int selectedIndex)
    {
        foreach (var node in _childNodes)
        {
            if (node.IsDisabled)
                continue;

            if (node == selectedNode)
                selectedIndex = nodes.Count;

            nodes.Add(node);
            if (!node.IsCollapsed)
                node.Children.CollectEnabled(nodes, selectedNode, ref selectedIndex);
        }
    }

    internal void NotifyDisabledChanged(TreeNode node, bool disabled)
    {
        _firstEnabledValid = _lastEnabledValid = false;
        Listener?.Process(new TreeChange.DisabledChange { Node = node });
    }
}

public static class NodeTraversal
{
    public static void EnableAll(TreeNode node)
    {
        node.IsDisabled = false;
        foreach (TreeNode child in node.Children)
        {
            EnableAll(child);
        }
    }

    public static void DisableAll(TreeNode node)
    {
        node.IsDisabled = true;
        foreach (TreeNode child in node.Children)
        {
            DisableAll(child);
        }
    }

    /// <summary>
    /// A matching node enables its whole subtree. Otherwise the node stays enabled only if some
    /// descendant matches, and every child is still visited.
    /// </summary>
    public static bool EnableMatching(TreeNode node, NodePredicate predicate)
    {
        if (predicate(node))
        {
            EnableAll(node);
            return true;
        }
        bool anyChildMatches = false;
        foreach (TreeNode child in node.Children)
        {
            anyChildMatches |= EnableMatching(child, predicate);
        }
        node.IsDisabled = !anyChildMatches;
        return anyChildMatches;
    }

    /// <summary>
    /// Low disables the subtree. None enables it. High keeps the node but disables its descendants.
    /// Any other level decides by the children, and the node is enabled if any child ends up
    /// enabled, then expanded too when expandMatches is set.
    /// </summary>
    public static bool ApplyRule(TreeNode node, Func<TreeNode, LogLevel2> rule, bool expandMatches = false)
    {
        switch (rule(node))
        {
            case LogLevel2.Low:
                DisableAll(node);
                return false;

            case LogLevel2.None:
                EnableAll(node);
                return true;

            case LogLevel2.High:
                DisableAll(node);
                node.IsDisabled = false;
                return true;

            default:
            {
                bool anyChildMatches = false;
                foreach (TreeNode child in node.Children)
                {
                    anyChildMatches |= ApplyRule(child, rule, expandMatches);
                }
                node.IsDisabled = !anyChildMatches;
                if (anyChildMatches && expandMatches)
                {
                    node.IsCollapsed = false;
                }
                return anyChildMatches;
            }
        }
    }

    /// <summary>
    /// A value inherited from an ancestor wins, and the rule is not called for this item.
    /// </summary>
    public static bool? EvaluateCached<T1>(ref bool? cached, T1 item, Func<T1, LogLevel2> rule)
    {
        if (cached != null)
        {
            return new bool?(cached.Value);
        }
        return ResolveResult(ref cached, rule(item));
    }

    /// <summary>
    /// Low, None and High also set cached, so descendants inherit a result: Low passes false, None
    /// passes true, High passes false while the node itself passes. Critical passes only this node.
    /// Other levels return null, meaning the children decide.
    /// </summary>
    public static bool? ResolveResult(ref bool? cached, LogLevel2 level)
    {
        switch (level)
        {
            case LogLevel2.Low:
                cached = new bool?(false);
                return new bool?(false);

            case LogLevel2.None:
                cached = new bool?(true);
                return new bool?(true);

            case LogLevel2.High:
                cached = new bool?(false);
                return new bool?(true);

            case LogLevel2.Critical:
                return new bool?(true);

            default:
                return null;
        }
    }

    /// <summary>
    /// A null result from a rule is replaced by whether any child ended up enabled, and the node is
    /// enabled only when both results are true. For example, first rule Low at a node caches false,
    /// so every descendant fails the first rule and the node is disabled whatever the second rule
    /// says.
    /// </summary>
    public static bool ApplyRule(TreeNode node, Func<TreeNode, LogLevel2> firstRule, Func<TreeNode, LogLevel2> secondRule, bool? firstCached = null, bool? secondCached = null)
    {
        bool? firstResult = EvaluateCached<TreeNode>(ref firstCached, node, firstRule);
        bool? secondResult = EvaluateCached<TreeNode>(ref secondCached, node, secondRule);
        bool anyChildEnabled = false;
        foreach (TreeNode child in node.Children)
        {
            // The caches are passed by value after EvaluateCached has updated them, so each child
            // inherits this node's result without changing its siblings'.
            anyChildEnabled |= ApplyRule(child, firstRule, secondRule, firstCached, secondCached);
        }
        if (firstResult == null)
        {
            firstResult = new bool?(anyChildEnabled);
        }
        if (secondResult == null)
        {
            secondResult = new bool?(anyChildEnabled);
        }
        bool enabled = firstResult.Value && secondResult.Value;
        node.IsDisabled = !enabled;
        return enabled;
    }

    /// <summary>
    /// Same scheme as the two-rule overload, with all three results required to be true.
    /// </summary>
    public static bool ApplyRule(TreeNode node, Func<TreeNode, LogLevel2> firstRule, Func<TreeNode, LogLevel2> secondRule, Func<TreeNode, LogLevel2> thirdRule, bool? firstCached = null, bool? secondCached = null, bool? thirdCached = null)
    {
        bool? firstResult = EvaluateCached<TreeNode>(ref firstCached, node, firstRule);
        bool? secondResult = EvaluateCached<TreeNode>(ref secondCached, node, secondRule);
        bool? thirdResult = EvaluateCached<TreeNode>(ref thirdCached, node, thirdRule);
        bool anyChildEnabled = false;
        foreach (TreeNode child in node.Children)
        {
            anyChildEnabled |= ApplyRule(child, firstRule, secondRule, thirdRule, firstCached, secondCached, thirdCached);
        }
        if (firstResult == null)
        {
            firstResult = new bool?(anyChildEnabled);
        }
        if (secondResult == null)
        {
            secondResult = new bool?(anyChildEnabled);
        }
        if (thirdResult == null)
        {
            thirdResult = new bool?(anyChildEnabled);
        }
        bool enabled = firstResult.Value && secondResult.Value && thirdResult.Value;
        node.IsDisabled = !enabled;
        return enabled;
    }

    public delegate bool NodePredicate(TreeNode node);
}
