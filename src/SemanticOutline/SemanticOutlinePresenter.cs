/*
 * Presents a CaretOutlineController's nodes as a filterable tree and keeps the tree's selection in
 * step with the outline's caret node. Setting the Outline dependency property calls
 * ModelImpl.AttachNewOutline, which moves event subscriptions and the RowHostView link from the
 * old controller to the new one and then rebuilds the tree. Each side tags the selection change it
 * passes on with the model, and each handler ignores changes tagged with the model, so a change is
 * not echoed back. ChangedItemsFilter ranks nodes by diff state and can hide unchanged ones,
 * keeping that choice in the outline's preferences.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

namespace GardaTec.SemanticOutline
{
	///<summary>Interaction logic for SemanticOutlinePresenter.xaml</summary>
	public partial class SemanticOutlinePresenter : UserControl, IHasKind
	{
		AppHost IHasKind.Host { get { return _Service.Host; } }

		public static readonly TypedDependencyProperty<string> FilterTipProperty = PropertyRegistrar<string>.Register2<SemanticOutlinePresenter>(nameof(FilterTip), null, RenderOptions2.None);
		public static readonly TypedDependencyProperty<CaretOutlineController> OutlineProperty = PropertyRegistrar<CaretOutlineController>.Register2<SemanticOutlinePresenter>(nameof(Outline), null, RenderOptions2.None);

		/// <summary>
		/// The model exists before InitializeComponent so bindings to it can resolve; the
		/// HostWatcher is created afterwards.
		/// </summary>
		public SemanticOutlinePresenter()
		{
			Model = new ModelImpl();
			InitializeComponent();
			_Service = new HostWatcher(this);
		}

		HostWatcher _Service;
		public string FilterTip { get { return FilterTipProperty.Get(this); } set { FilterTipProperty.Set(this, value); } }
		public CaretOutlineController Outline { get { return OutlineProperty.Get(this); } set { OutlineProperty.Set(this, value); } }
		/// <summary>
		/// Any change to Outline, including to null, is forwarded to the model.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if(OutlineProperty.Matches(e.Property))
				Model.AttachNewOutline(e.NewValue as CaretOutlineController);
		}

		public ModelImpl Model { get; private set; }

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try { Model.Tree.SelectedNode?.GoToLocation(); }
			catch(Exception ex) { _Service?.ReportHostError(ex); }
		}

		private void GoToItem_Click(object sender, RoutedEventArgs e)
		{
			try { Model.Tree.SelectedNode?.GoToLocation(); }
			catch(Exception ex) { _Service?.ReportHostError(ex); }
		}

		private void ApproveChanges_Click(object sender, RoutedEventArgs e)
		{
			try { Model.Tree.SelectedNode?.CompleteChanges(false); }
			catch(Exception ex) { _Service?.ReportHostError(ex); }
		}

		private void RevertChanges_Click(object sender, RoutedEventArgs e)
		{
			try { Model.Tree.SelectedNode?.CompleteChanges(true); }
			catch(Exception ex) { _Service?.ReportHostError(ex); }
		}

		/// <summary>
		/// Supplies a drop location only when the dragged item is an outline node with an inner
		/// node, an outline is set, and the outline resolves a position for it; otherwise e.Data is
		/// left untouched.
		/// </summary>
		private void TreeListBox_LocateDraggedItem(object sender, DragRequestEventArgs e)
		{
			if(!(e.Source is PresentableSemanticOutlineNode item) || item.InnerNode == null || Outline == null)
				return;

			var pos = Outline.ResolveNodeLocation(item.InnerNode);
			if(pos != null)
				e.Data = new LocationTarget(pos);
		}

		public class ModelImpl : NotifyingModel, IRowUpdater, ISemanticTreeModel, CaretArgsBase
		{
			public FilteredNodeTree<PresentableSemanticOutlineNode> Tree { get; } = new FilteredNodeTree<PresentableSemanticOutlineNode>(true);
			readonly ChangedItemsFilter _ChangedItemsFilter = new ChangedItemsFilter();
			CaretOutlineController _Outline;

			public ModelImpl()
			{
				Tree.AddFilter(_ChangedItemsFilter);
				Tree.SelectionChanged += Tree_SelectionChanged;
			}

			/// <summary>
			/// Pushes tree selections to the outline's caret unless the outline itself caused the
			/// change, which it marks with this model as the tag.
			/// </summary>
			void Tree_SelectionChanged(object sender, KeyedEventArgs<PresentableSemanticOutlineNode, ISemanticTreeModel> e)
			{
				if((object)e.Tag != this && _Outline != null)
					_Outline.SetCaretNode(e.Key, this);
			}

			public bool ShowChangedNodesOnly
			{
				get { return _ChangedItemsFilter.ShowChangedNodesOnly; }
				set { _ChangedItemsFilter.ShowChangedNodesOnly = value; RaisePropertyChanged(nameof(ShowChangedNodesOnly)); }
			}

			public bool HasChanges
			{
				get { return _Outline?.IsComparing ?? false; }
			}

			/// <summary>
			/// Null when there is no outline or its ViewSettings is null; otherwise the caret
			/// node's name, which may also be null.
			/// </summary>
			public string NodeNameForBulkCompletion
			{
				get { return _Outline?.ViewSettings == null ? null : _Outline?.CaretNode?.Name; }
			}

			/// <summary>
			/// Preferences are attached first so the ShowChangedNodesOnly notification reads the
			/// new outline's value. The old controller is detached before the new one is hooked,
			/// and the tree is rebuilt last with the new row store.
			/// </summary>
			public void AttachNewOutline(CaretOutlineController outline)
			{
				_ChangedItemsFilter.AttachPreferences(outline?.Preferences);
				RaisePropertyChanged(nameof(ShowChangedNodesOnly));
				if(_Outline != null)
				{
					_Outline.RowHostView = null;
					_Outline.CurrentNodeChanged -= Outline_SelectionChanged;
				}
				_Outline = outline;
				if(_Outline != null)
				{
					_Outline.RowHostView = this;
					_Outline.CurrentNodeChanged += Outline_SelectionChanged;
				}
				Tree.ExpansionStore = outline?.RowStore;
				OnNodesChanged();
			}

			void Outline_SelectionChanged(object sender, KeyedEventArgs<PresentableSemanticOutlineNode, CaretArgsBase> e)
			{
				if((object)e.Tag != this)
					Tree.SelectNode(e.Key, this);
			}

			/// <summary>
			/// HasChanges is copied into the filter before the nodes are re-added, so filtering
			/// uses the current comparison state.
			/// </summary>
			public void OnNodesChanged()
			{
				using(Tree.Begin(false))
				{
					RaisePropertyChanged(nameof(HasChanges));
					_ChangedItemsFilter.HasChanges = HasChanges;
					Tree.Nodes.Clear();
					if(_Outline != null)
						Tree.Nodes.AddRange(_Outline.PresentableNodes);
				}
			}

			/// <summary>
			/// Returns a tree update scope that the caller must dispose to end it.
			/// </summary>
			public IDisposable HoldRowUpdating()
			{
				return Tree.Begin(false);
			}

			private class ChangedItemsFilter : IFilterable<PresentableSemanticOutlineNode>
			{
				IPool<SemanticOutlinePreferences> _Preferences;
				/// <summary>
				/// True unless a comparison is active and filtering of unchanged items is on;
				/// ApplyFilterToNode itself checks only ShowChangedNodesOnly.
				/// </summary>
				public bool ShowAllNodes => !HasChanges || !ShowChangedNodesOnly;
				public bool ShowChangedNodesOnly
				{
					get { return _Preferences?.Current?.FilterOutUnchangedItems ?? false; }
					set
					{
						// Does nothing without preferences, without a current value, or when the
						// value is unchanged. Otherwise it writes through Acquire() and raises
						// FilterChanged.
						if(_Preferences == null || _Preferences.Current == null || value == _Preferences.Current.FilterOutUnchangedItems)
							return;
						_Preferences.Acquire().FilterOutUnchangedItems = value;
						FilterChanged?.Invoke(this, EventArgs.Empty);
					}
				}

				public bool HasChanges { get; internal set; }
				public event EventHandler FilterChanged;

				/// <summary>
				/// With filtering on, a Normal node whose HasChanges is false gets Medium.
				/// Otherwise a Normal node gets Critical and any other diff state gets None, plus
				/// Lenient when the parent is Normal. Strict is added in every case when the inner
				/// node has the Rulers flag.
				/// </summary>
				public FilterMatch ApplyFilterToNode(PresentableSemanticOutlineNode node)
				{
					FilterMatch result;
					if(ShowChangedNodesOnly && node.DiffState == DiffTextKind.Normal && !node.HasChanges)
						result = FilterMatch.FromStatus(LogLevel2.Medium);
					else
					{
						if(node.DiffState == DiffTextKind.Normal)
							result = FilterMatch.FromStatus(LogLevel2.Critical);
						else
							result = FilterMatch.FromStatus(LogLevel2.None);

						if(node.Parent?.DiffState == DiffTextKind.Normal)
							result.Options |= ParseFlags.Lenient;
					}
					if((node.InnerNode.Flags & EditorFeatures.Rulers) != 0)
						result.Options |= ParseFlags.Strict;
					return result;
				}

				internal void AttachPreferences(IPool<SemanticOutlinePreferences> preferences)
				{
					_Preferences = preferences;
				}
			}
		}
	}
}
