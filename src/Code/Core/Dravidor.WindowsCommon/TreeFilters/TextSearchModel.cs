/*
 * Keeps expansion state for tree nodes, keyed by each node's persistent ID, and merges two
 * sources: an explicit user choice and temporary expansion from filter scopes. The user choice is
 * stored only while it differs from the node's default. RestoreExpansion applies the merged state
 * to a node and subscribes to its user-change event so later toggles update the store. Scopes from
 * CreateFilterScope expand every node they track. Disposing a scope collapses nodes that no scope
 * or user choice holds open any more and drops entries that carry no data. ExpandedNodes exports
 * and imports only the user choices, as FlagRecords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class ExpansionStateStore
{
    Dictionary<string, ExpansionState> _States = new Dictionary<string, ExpansionState>();

    void OnNodeExpandedChanged(ITreeViewNode node, EventArgs arg)
    {
        string id = node?.PersistentID;
        if (id == null)
            return;

        // A state equal to the node's default is stored as null, so returning a node to its
        // default erases the override; e.g. default true, user collapses → false is stored, user
        // re-expands → null.
        bool? newState = node.IsExpanded == node.IsDefaultExpanded ? (bool?)null : node.IsExpanded;
        if (_States.TryGetValue(id, out var state))
        {
            state.UserExpanded = newState;
            // Entries with neither a user choice nor an active scope are removed so the dictionary
            // holds only meaningful state.
            if (state.IsEmpty)
                _States.Remove(id);
        }
        else if(newState.HasValue)
            _States[id] = new ExpansionState { UserExpanded = newState };
    }

    public void RestoreExpansion(ITreeViewNode node)
    {
        string id = node.PersistentID;
        if (id != null)
        {
            node.NodeExpandedChangedByUser += OnNodeExpandedChanged;
            var state = _States.GetOrDefault(id);
            // A stored entry always yields a value, since IsExpanded falls back to a bool; the
            // node default is used only when no entry exists.
            node.SetIsExpandedFromGUIThread(state?.IsExpanded ?? node.IsDefaultExpanded, ExpandReason.Manual);
        }
        else
            node.SetIsExpandedFromGUIThread(node.IsDefaultExpanded, ExpandReason.Manual);
    }

    public IExpansionTracker CreateFilterScope(string persistentSourceSelection = null)
    {
        return new ExpansionScope(this, persistentSourceSelection);
    }

    /// <summary>
    /// After this, scope disposal can no longer collapse those nodes or remove their entries,
    /// because both steps go through entry.Node.
    /// </summary>
    public void ReleaseNodeReferences()
    {
        foreach (var state in _States.Values)
            state.Node = null;
    }

    public FlagRecord[] ExpandedNodes
    {
        get
        {
            // Entries that exist only because a scope tracks them have no user choice and are not
            // exported.
            return _States.Where(p => p.Value.UserExpanded.HasValue).ArraySelect(p => new FlagRecord { Name = p.Key, IsEnabled = p.Value.UserExpanded.Value});
        }
        set
        {
            // Import first clears every user choice but keeps the entries, so scope tracking
            // survives; entries left empty are not removed here.
            foreach (var state in _States.Values)
                state.UserExpanded = null;

            foreach (var node in value.EnsureNotNull())
                _States.GetOrInsertNew(node.Name).UserExpanded = node.IsEnabled;
        }
    }

    private class ExpansionState
    {
        public bool? UserExpanded;
        public HashSet<ExpansionScope> ActiveScopes;
        public ITreeViewNode Node;

        public bool? IsExpanded
        {
            get
            {
                // A user choice always wins; otherwise the node is expanded while at least one
                // scope tracks it.
                return UserExpanded ?? (ActiveScopes != null && ActiveScopes.Count > 0);
            }
        }

        public bool IsEmpty
        {
            get
            {
                return !UserExpanded.HasValue && (ActiveScopes == null || ActiveScopes.Count == 0);
            }
        }

        public override string ToString()
        {
            return Node?.ToString() ?? "???";
        }
    }

    private class ExpansionScope : IExpansionTracker, IDisposable
    {
        private ExpansionStateStore _Owner;
        private readonly string _Name;
        private bool _Disposed;
        private List<ExpansionState> _Entries = new List<ExpansionState>();

        public ExpansionScope(ExpansionStateStore owner, string name)
        {
            _Owner = owner;
            _Name = name;
        }

        public override string ToString()
        {
            return string.Format("{0} : {1} nodes [{2}]", _Name, _Entries.Count, _Disposed ? "Disposed" : "Active");
        }

        public void Track(ITreeViewNode node)
        {
            string id = node.PersistentID;
            if (id == null)
                return;

            var entry = _Owner._States.GetOrInsertNew(id);
            // HashSet.Add returns false when this scope already tracks the entry, so tracking a
            // node again changes nothing and _Entries gets no duplicates.
            if (!(entry.ActiveScopes ?? (entry.ActiveScopes = new HashSet<ExpansionScope>())).Add(this))
                return;

            _Entries.Add(entry);
            entry.Node = node;
            if (!node.IsExpanded)
                node.SetIsExpandedFromGUIThread(true, ExpandReason.Manual);
        }

        public bool IsTracking(ITreeViewNode node)
        {
            string id = node?.PersistentID;
            if (id == null)
                return false;

            return _Owner._States.GetOrInsertNew(id).ActiveScopes?.Contains(this) ?? false;
        }

        public void Dispose()
        {
            _Disposed = true;
            foreach (var entry in _Entries)
            {
                entry.ActiveScopes?.Remove(this);
                // Collapse only when no scope remains, the user made no choice, and the node is
                // collapsed by default; default-expanded nodes are left open.
                if ((entry.ActiveScopes?.Count ?? 0) == 0 && !entry.UserExpanded.HasValue)
                {
                    if (entry.Node?.IsDefaultExpanded == false)
                        entry.Node?.SetIsExpandedFromGUIThread(false, ExpandReason.Manual);
                }

                if (entry.IsEmpty)
                {
                    // The entry does not keep its key, so it is found again through the node's ID;
                    // entries whose Node was released stay in the dictionary.
                    string id = entry.Node?.PersistentID;
                    if (id != null)
                        _Owner._States.Remove(id);
                }
            }
        }
    }
}
