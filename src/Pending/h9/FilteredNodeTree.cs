// Pending (H9): minimal version of FilteredNodeTree<T> (Code/Core/Dravidor.WindowsCommon/TreeView/TreeViewContext.cs,
// out of the build; H2's tree model): the top nodes, the selected node and its change event, what the ESP-IDF tool
// and example trees use (no text filter, no flattened view). The lead merges it.
// In namespace PendingH9 (see PendingH9.cs) so that the first commit's class doesn't clash with it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PendingH9
{
    public class FilteredNodeTree<T1> : NotifyingModel where T1 : class, INamedNode
    {
        T1 _SelectedNode;

        public FilteredNodeTree(bool autoExpand)
        {
        }

        public class NodeList : ObservableCollection<T1>
        {
            public void Sort(Comparison<T1> comparison)
            {
                var sorted = new List<T1>(this);
                sorted.Sort(comparison);
                for (int i = 0; i < sorted.Count; i++)
                    Move(IndexOf(sorted[i]), i);
            }
        }

        public NodeList Nodes { get; } = new NodeList();

        public event EventHandler<KeyedEventArgs<T1, ISemanticTreeModel>> SelectionChanged;

        public T1 SelectedNode
        {
            get { return _SelectedNode; }
            set
            {
                var old = _SelectedNode;
                if (old == value)
                    return;
                _SelectedNode = value;
                RaisePropertyChanged(nameof(SelectedNode));
                SelectionChanged?.Invoke(this, new KeyedEventArgs<T1, ISemanticTreeModel>(value, null, old));
            }
        }

        // Groups changes; the first commit's model rebuilds its flattened view when the scope ends.
        public IDisposable Begin(bool rebuildOnly)
        {
            return new ActionDisposable(() => RaisePropertyChanged(nameof(Nodes)));
        }
    }
}
