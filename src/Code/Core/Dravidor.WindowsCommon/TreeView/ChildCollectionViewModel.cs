/*
 * Lets a node's children and expansion be changed from any thread, while the observable list seen
 * by the view changes only when the update scheduler calls Refresh. Each change is written both to
 * _Nodes, which ChildCollection2 enumerates as a snapshot, and to a pending batch with a mode.
 * Refresh copies the expansion flag and the pending batch into the base node. Add and AddRange
 * append (Scrolling mode); Clear replaces everything with an empty list (Fixed mode).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// A <see cref="NodeBase{T1}"/>, whose child list changes are applied through the update scheduler
/// </summary>
public abstract class DeferredNodeBase<T1> : NodeBase<T1>, IRefreshable2<T1> where T1 : class, INamedNode
{
    private readonly IDocumentList<T1> _Scheduler;
    private ViewportMode _PendingMode;
    private List<T1> _PendingNodes;
    private List<T1> _Nodes;
    private readonly ChildCollection2 _Children;
    private int _ExpandedFlag;
    private bool _HasNodes;

    protected DeferredNodeBase(IDocumentList<T1> scheduler, bool defaultExpansion, string name = null) : base(name)
    {
        _Scheduler = scheduler;
        // The base setter dispatches to the override below, so _ExpandedFlag is already set here;
        // no owner is attached yet, so no rebuild is requested.
        base.IsExpanded = defaultExpansion;
        _ExpandedFlag = base.IsExpanded ? 1 : 0;
        _Children = new ChildCollection2(this);
    }

    public new ChildCollection2 ChildNodes => _Children;

    /// <summary>
    /// Hides the base property: writes only swap an int flag and ask for a refresh, and Refresh
    /// copies the flag into the base node on the scheduler's path.
    /// </summary>
    public new bool IsExpanded
    {
        get { return _ExpandedFlag != 0; }
        set
        {
            int flag = value ? 1 : 0;
            if (Interlocked.Exchange(ref _ExpandedFlag, flag) != flag)
                _Scheduler.ScheduleRefresh(this);
        }
    }

    public override void SetIsExpandedFromGUIThread(bool value, ExpandReason reason)
    {
        base.SetIsExpandedFromGUIThread(value, reason);
        // Keeps the flag in step with GUI-side changes so the next Refresh does not switch the
        // node back.
        _ExpandedFlag = value ? 1 : 0;
    }

    private void UpdateChildren(IEnumerable<T1> nodes, ViewportMode mode)
    {
        var newNodes = nodes.ToList();
        lock (_Scheduler.NodesLock)
        {
            if (_Nodes == null)
                _Nodes = new List<T1>();
            // Fixed mode replaces the readable list; Scrolling appends to it.
            if (mode != ViewportMode.Scrolling)
                _Nodes.Clear();
            _Nodes.AddRange(newNodes);
        }

        lock (_Scheduler.PendingUpdatesLock)
        {
            // Appends join an existing batch and keep its mode; anything else replaces the batch.
            // E.g. Clear then Add(a) before a refresh leaves batch [a] in Fixed mode, so Refresh
            // clears the list and adds a.
            if (_PendingNodes != null && mode == ViewportMode.Scrolling)
                _PendingNodes.AddRange(newNodes);
            else
            {
                _PendingNodes = newNodes;
                _PendingMode = mode;
            }

            // An empty append leaves _HasNodes unchanged; only an empty replace clears it.
            if (mode == ViewportMode.Fixed && newNodes.Count == 0)
                _HasNodes = false;
            else if (newNodes.Count > 0)
                _HasNodes = true;
        }

        _Scheduler.ScheduleRefresh(this);
    }

    protected void RequestRefresh()
    {
        _Scheduler.ScheduleRefresh(this);
    }

    protected sealed override void LoadInitialChildren(IObservableList<T1> children)
    {
        base.LoadInitialChildren(children);
    }

    void IRefreshable2<T1>.Refresh()
    {
        // The scheduler calls this while holding PendingUpdatesLock, the same lock UpdateChildren
        // uses to write the batch.
        base.IsExpanded = IsExpanded;
        if (_PendingNodes != null)
        {
            if (_PendingMode == ViewportMode.Fixed)
                base.ChildNodes.Clear();
            base.ChildNodes.AddRange(_PendingNodes);
            _PendingNodes = null;
        }
    }

    protected sealed override bool IsFilteredOutCore()
    {
        // Deferred nodes never report themselves as filtered out.
        return false;
    }

    public class ChildCollection2 : IEnumerable<T1>
    {
        private DeferredNodeBase<T1> _Owner;

        public ChildCollection2(DeferredNodeBase<T1> owner)
        {
            _Owner = owner;
        }

        public IEnumerator<T1> GetEnumerator()
        {
            lock (_Owner._Scheduler.NodesLock)
            {
                // Copying under NodesLock means the enumerator is unaffected by later
                // UpdateChildren calls on other threads.
                IEnumerable<T1> snapshot = _Owner._Nodes?.ToArray() ?? new T1[0];
                return snapshot.GetEnumerator();
            }
        }

        public override string ToString()
        {
            return string.Format("[{0} nodes]", _Owner._Nodes?.Count);
        }

        public void Add(T1 node)
        {
            _Owner.UpdateChildren(new T1[] { node }, ViewportMode.Scrolling);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Clear()
        {
            _Owner.UpdateChildren(new T1[0], ViewportMode.Fixed);
        }

        public void AddRange(IEnumerable<T1> nodes)
        {
            _Owner.UpdateChildren(nodes, ViewportMode.Scrolling);
        }

        /// <summary>
        /// Reflects requested changes right away, before Refresh reaches the visible list.
        /// </summary>
        public bool IsEmpty => !_Owner._HasNodes;
    }
}
