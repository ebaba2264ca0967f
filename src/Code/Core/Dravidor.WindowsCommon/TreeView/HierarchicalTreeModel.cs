/*
 * Collects refresh requests from deferred nodes and applies them in batches. With no context, or a
 * synchronous one, a request is refreshed immediately under PendingUpdatesLock. Otherwise the node
 * joins a pending set and the throttle is stepped; the throttle later calls FlushPendingUpdates.
 * The flush drains the set, refreshes every node inside one forced model update, applies a
 * deferred selection, raises Updated, then resets the throttle interval from the time taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public class UpdateScheduler<T1> : ISemanticTreeModel, IDocumentList<T1>, IDisposable where T1 : class, INamedNode
{
    private DispatchContext _Context;
    private readonly NodeTreeModel<T1> _Model;
    private readonly IPrinter _Printer;
    private readonly IStepper _Throttle;
    private const int MinimumUpdateDelay = 300;
    private int _UpdateNumber;
    private T1 _PendingSelection;
    /// <summary>
    /// A set, so repeated requests from one node between flushes refresh it once; it also serves as
    /// its own lock.
    /// </summary>
    private HashSet<IRefreshable2<T1>> _PendingNodes = new HashSet<IRefreshable2<T1>>();
    readonly object _SyncRoot = new object();
    readonly object _AccessLock = new object();

    public UpdateScheduler(DispatchContext context, NodeTreeModel<T1> model, IPrinter printer)
    {
        _Context = context;
        _Model = model;
        _Printer = printer;
        _Throttle = context?.CreateThrottle(MinimumUpdateDelay, 10, FlushPendingUpdates);
    }

    public override string ToString()
    {
        lock (_PendingNodes)
            return string.Format("[{0} nodes pending]", _PendingNodes.Count);
    }

    public event EventHandler Updated;

    public void FlushPendingUpdates()
    {
        IRefreshable2<T1>[] nodes;
        var start = DateTime.Now;
        lock (_PendingNodes)
        {
            nodes = _PendingNodes.ToArray();
            _PendingNodes.Clear();
        }

        if (nodes.Length == 0)
            return;

        lock (PendingUpdatesLock)
        {
            // A forced suspension rebuilds the linear view once at the end, even if no refresh
            // asked for it.
            using (_Model.Begin(true))
            {
                foreach (var node in nodes)
                    node.Refresh();
            }
        }

        int elapsed = (int)(DateTime.Now - start).TotalMilliseconds;
        _UpdateNumber++;
        // Takes and clears the selection at once, so only the most recent deferred selection is
        // applied.
        var selection = Interlocked.Exchange(ref _PendingSelection, null);
        if (selection != null)
            _Model.SelectNode(selection, this);

        Updated?.Invoke(this, EventArgs.Empty);

        // The next interval is ten times the work time, at least 300 ms; e.g. 50 ms gives 500, 20
        // ms gives 300.
        int delay = elapsed * 10;
        if (delay < MinimumUpdateDelay)
            delay = MinimumUpdateDelay;
        _Throttle.Interval = delay;

        _Printer?.Print(string.Format("[{0}] updated {1} nodes in {2} msec. Got {3} linear nodes.", _UpdateNumber, nodes.Length, elapsed, _Model.LinearNodeCollection.Count()));
    }

    public object NodesLock => _SyncRoot;
    public object PendingUpdatesLock => _AccessLock;

    public void ScheduleRefresh(IRefreshable2<T1> node)
    {
        // A missing context counts as synchronous.
        if (_Context?.IsSynchronous ?? true)
        {
            lock (PendingUpdatesLock)
                node.Refresh();
            return;
        }

        int pendingCount = 0;
        lock (_PendingNodes)
        {
            _PendingNodes.Add(node);
            pendingCount = _PendingNodes.Count;
        }

        _Printer?.Print(string.Format("Update #{0}: requesting GUI update with {1} nodes pending...", _UpdateNumber, pendingCount));
        _Throttle?.Step(false);
    }

    public void Dispose()
    {
    }

    public void Clear()
    {
        // Pending nodes are left in place; the call only goes on to the context.
        _Context?.OnIdle();
    }

    public void SelectNodeDeferred(T1 node)
    {
        if (_Context?.IsSynchronous ?? true)
        {
            _Model.SelectNode(node, this);
            return;
        }

        // Overwrites any earlier pending selection; the flush applies it after the refreshes.
        _PendingSelection = node;
        _Throttle?.Step(false);
    }

    public bool IsAttached => _Context != null;

    public bool HasPendingNodes
    {
        get
        {
            lock (_PendingNodes)
                return _PendingNodes.Count > 0;
        }
    }
}
