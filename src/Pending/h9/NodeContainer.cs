// Pending (H9): minimal version of NodeContainer<T> (Code/Core/Dravidor.WindowsCommon/TreeFilters/ViewModels.cs, out
// of the build; H2's tree model): a named node with child nodes, what the ESP-IDF tool and example trees use.
// The lead merges it.
// In namespace PendingH9 (see PendingH9.cs) so that the first commit's class doesn't clash with it.
using System.Collections.ObjectModel;

namespace PendingH9
{
    public class NodeContainer<T1> : NotifyingModel, INamedNode where T1 : class, INamedNode
    {
        string _Name;

        public NodeContainer(string name = null)
        {
            _Name = name;
        }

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

        public ObservableCollection<T1> ChildNodes { get; } = new ObservableCollection<T1>();

        // INamedNode/IExpandable: IsLeaf is "expanded" (see the map)
        bool _Expanded;
        public bool HasChildren => ChildNodes.Count > 0;
        public bool IsLeaf => _Expanded;
        public IHasState Owner => null;
        public void SetIsExpandedFromGUIThread(bool expanded, ExpandReason reason) => _Expanded = expanded;
        public NodeInfo GetChildren(ExpandState state = ExpandState.Default) => default(NodeInfo);
    }
}
