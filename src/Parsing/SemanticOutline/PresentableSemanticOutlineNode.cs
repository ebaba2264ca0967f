/*
 * Wraps an OutlineNode as a filterable, expandable tree-view node and marks it with diff state
 * against an optional previous version of that node. Children are built lazily from the inner
 * node's primary children, either directly or through the merging builder. Edits attached through
 * AttachPatch are counted in a NodeUsageTracker, whose changes refresh DiffBlocks. Any node with a
 * diff state or edits flags every ancestor through OnChildAffectedByChangeset, while DiffState
 * changes flow down to already-loaded children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.SymbolIndexes;
using MeldeTia.Text;
using MeldeTia.Tools;
using ZalmeZa.Tools;

namespace ZalmeZa.Parsing.SemanticOutline
{
	public class PresentableSemanticOutlineNode : FilterableNode<PresentableSemanticOutlineNode, Mode>, ITreeViewNode, IExpandable
	{
		readonly CaretOutlineController _Outline;
		public readonly OutlineNode InnerNode;
		readonly SemanticOutlineBuilder _MergingContext;
		PresentableSemanticOutlineNode _Parent;
		NodeUsageTracker _RemainingEdits;
		DiffTextKind _DiffState = DiffTextKind.Normal;
		OutlineNode _PreviousVersionNode;

		public PresentableSemanticOutlineNode Parent 
		{
			get { return _Parent; }
			// A node that already carries a diff state, edits or affected children flags its new
			// parent chain when reattached, so the mark is not lost when it moves.
			set
			{
				_Parent = value;
				if (value != null && ((DiffState != DiffTextKind.Normal) || HasChildrenAffectedByChangeset || HasChanges))
					value?.OnChildAffectedByChangeset();
			}
		}

        ITreeViewNode ITreeViewNode.Parent2 => Parent;

        /// <summary>
        /// Returns null for nodes flagged Rulers, so recursive walks such as _GetControllerNodes do
        /// not descend below them.
        /// </summary>
        public IObservableList<PresentableSemanticOutlineNode> ChildrenIfCanRecurse
		{
			get
			{
				if ((InnerNode.Flags & EditorFeatures.Rulers) != 0)
					return null;
				return ChildNodes;
			}
		}

		public object Icon => InnerNode.Payload;

        public DiffTextKind DiffState 
		{
			get { return _DiffState; }
			// An unchanged value returns early, which also ends the downward recursion. DiffBlocks
			// is raised too because its result depends on whether the state is Normal.
			set
			{
				if (value == _DiffState)
					return;

				_DiffState = value;

				if (value != DiffTextKind.Normal)
					Parent?.OnChildAffectedByChangeset();

				// GetChildren may be null when children were never loaded, in which case only this
				// node changes.
				foreach (var child in GetChildren().EnsureNotNull())
					child.DiffState = value;

				RaisePropertyChanged("DiffState");
				RaisePropertyChanged("DiffBlocks");
            }
		}

		/// <summary>
		/// The display name falls back to "???" for a null identity text. A child copies the
		/// parent's diff state into the field directly, so no propagation or notification happens
		/// here.
		/// </summary>
		internal PresentableSemanticOutlineNode(PresentableSemanticOutlineNode parent, 
												CaretOutlineController outline,
												OutlineNode innerNode,
												SemanticOutlineBuilder mergingContext)
			: base(Mode.On, innerNode.Identity.Text ?? "???")
		{
			_Parent = parent;
			_Outline = outline;
			InnerNode = innerNode;
			_MergingContext = mergingContext;
			if(parent != null)
				_DiffState = parent._DiffState;
			_Outline.RowStore.RestoreExpansion(this);
		}

		public IEnumerable<PresentableSemanticOutlineNode> WalkParentChain(bool includingSelf)
		{
			for (var node = includingSelf ? this : Parent; node != null; node = node.Parent)
				yield return node;
		}

		/// <summary>
		/// Only nodes flagged Rulers can be suppressed; they are hidden when HideDebugNodes is set
		/// or when no preferences are available.
		/// </summary>
		bool AreChildrenSuppressed()
		{
			if ((InnerNode.Flags & EditorFeatures.Rulers) != 0)
				return _Outline.Preferences?.Current?.HideDebugNodes ?? true;
			return false;
		}

		public override bool HasChildren => InnerNode.Children.HasSubNodes && !AreChildrenSuppressed();

		public string PersistentID => InnerNode.GetPathText();

		public bool IsDefaultExpanded => (InnerNode.Flags & EditorFeatures.Folding) != 0;

		public string RenamedHint
		{
			get
			{
				if (_PreviousVersionNode != null && InnerNode.Identity.Text != _PreviousVersionNode.Identity.Text)
					return $"Renamed from {_PreviousVersionNode.Identity.Text}";
				return null;
			}
		}

		public OutlineNode PreviousVersionNode
		{
			get { return _PreviousVersionNode; }
			internal set
			{
				_PreviousVersionNode = value;
				RaisePropertyChanged("DiffBlocks");
			}
		}

		public event EventCallback<ITreeViewNode, EventArgs> NodeExpandedChangedByUser;

		/// <summary>
		/// The event is raised only when the initiator is ExpandReason.Automatic, after the base
		/// has applied the value.
		/// </summary>
		public override void SetIsExpandedFromGUIThread(bool value, ExpandReason initiator)
		{
			base.SetIsExpandedFromGUIThread(value, initiator);
			if(initiator == ExpandReason.Automatic)
				NodeExpandedChangedByUser?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// With a merging context the builder creates the child nodes; otherwise each flattened
		/// child is wrapped with a null context, so its own children are also built without
		/// merging.
		/// </summary>
		protected override void LoadInitialChildren(IObservableList<PresentableSemanticOutlineNode> childSetup)
		{
			base.LoadInitialChildren(childSetup);
			if (AreChildrenSuppressed())
				return;
			var remainingChildren = CaretOutlineController.FlattenNodes(InnerNode.Children.PrimaryChildNodeSet);
			if (_MergingContext != null)
				childSetup.AddRange(_MergingContext.BuildDiffNodes(remainingChildren, this));
			else
				childSetup.AddRange(remainingChildren.Select(n => new PresentableSemanticOutlineNode(this, _Outline, n, null)));
		}

		/// <summary>
		/// Rulers nodes always get the Strict option, and results whose Outcome is None also get
		/// Lenient.
		/// </summary>
		public override FilterMatch ApplyTextFilter(string filter)
		{
			var result = base.ApplyTextFilter(filter);
			if((InnerNode.Flags & EditorFeatures.Rulers) != 0)
				result.Options |= ParseFlags.Strict;
			if(result.Outcome == LogLevel2.None)
				result.Options |= ParseFlags.Lenient;
			return result;
		}

		public SourceCoordinates ComputeLocation()
		{
			// Prefers the node's own coordinates and falls back to the start of its location;
			// either is then mapped through the controller.
			SourceCoordinates coords = InnerNode.Coordinates;
			if (!coords.Valid)
				coords = InnerNode.Location.Start;
			return _Outline.MapCoordinates(coords, ChangeTracker.MappingMode.Default);
		}

		public void GoToLocation()
		{
			SourceCoordinates coords = ComputeLocation();
			// The caret only moves when the mapped coordinates are valid.
			if (coords.Valid)
				_Outline.MoveCaret(coords);
		}

		public SourceCoordinates GetEdgeLocationSlow(bool end)
		{
			var location = end ? InnerNode.Location.End : InnerNode.Location.Start;
			return _Outline.MapCoordinates(location, ChangeTracker.MappingMode.Default);
		}

		/// <summary>
		/// After the view settings finish the change, the state goes back to Normal, resetting
		/// loaded children too. DiffBlocks is raised explicitly because the DiffState setter raises
		/// nothing when the state was already Normal.
		/// </summary>
		public void CompleteChanges(bool removeFromView)
		{
			_Outline.ViewSettings?.CompleteChanges(InnerNode.Location, removeFromView);

			DiffState = DiffTextKind.Normal;
			RaisePropertyChanged("DiffBlocks");
		}

		public bool HasChanges => _RemainingEdits?.HasUsages == true;

		public ColoredTextBlockCollection DiffBlocks
		{
			get
			{
				// Added or removed nodes, and nodes with no previous version, show no blocks;
				// otherwise the tracker's description, or null if no edit was ever attached.
				if (DiffState != DiffTextKind.Normal || PreviousVersionNode == null)
					return null;
				return _RemainingEdits?.GetDescription();
			}
		}

		internal void AttachPatch(TextEdit patch, bool reverse)
		{
			// A null subrange flag, from a piece never narrowed by WithRange, still passes; only
			// an explicit false is dropped.
			if (patch.Patch == null || patch.IsSubrangeMatch == false)
				return;

			if(_RemainingEdits == null)
			{
				_RemainingEdits = new NodeUsageTracker();
				// The tracker is created on first use and raises DiffBlocks whenever its usages
				// change.
				_RemainingEdits.Changed += (s, c) => RaisePropertyChanged("DiffBlocks");
			}

			if (patch.Patch is TextDiff.ChangeBlock.DiffEdit)
			{
				if (reverse)
					_RemainingEdits.AddUsage(patch.Patch, Math.Abs(patch.Span.Start.CharOffset - patch.Span.End.CharOffset), 0);
				else
					_RemainingEdits.AddUsage(patch.Patch, 0, Math.Abs(patch.Span.Start.CharOffset - patch.Span.End.CharOffset + 1));
			}
			else
			{
				if (reverse)
					_RemainingEdits.AddUsage(patch.Patch, Math.Abs(patch.Span.Start.Line - patch.Span.End.Line), 0);
				else
					_RemainingEdits.AddUsage(patch.Patch, 0, Math.Abs(patch.Span.Start.Line - patch.Span.End.Line));
			}
			Parent?.OnChildAffectedByChangeset();
		}

		public bool HasChildrenAffectedByChangeset { get; private set; }

        /// <summary>
        /// Stops at the first ancestor already flagged, so each chain is walked once; the flag is
        /// only ever set to true.
        /// </summary>
        internal void OnChildAffectedByChangeset()
		{
			if (HasChildrenAffectedByChangeset)
				return;
			HasChildrenAffectedByChangeset = true;
			Parent?.OnChildAffectedByChangeset();
		}

		/// <summary>
		/// Clears the comparison for this node before its loaded children; PreviousVersionNode is
		/// cleared so DiffBlocks returns null.
		/// </summary>
		public void StripComparisonHighlightsRecursively()
		{
			DiffState = DiffTextKind.Normal;
			PreviousVersionNode = null;
			if (GetChildren() != null)
			{
				var children = ChildNodes;
                for (int i = 0; i < children.Count; i++)
				{
					if (children[i].DiffState == DiffTextKind.Removed)
						ChildNodes.RemoveAt(i--);
					else
						children[i].StripComparisonHighlightsRecursively();
				}
			}
		}

		/// <summary>
		/// Drops the edit trackers of the whole loaded subtree so that a new diff can be attached
		/// from scratch; the affected-children flags are left as they are.
		/// </summary>
		public void ResetAttachedPatchesRecursively()
		{
			_RemainingEdits = null;
			foreach (var child in GetChildren().EnsureNotNull())
				child.ResetAttachedPatchesRecursively();
		}
	}

	[Option("Outline")]
	public class SemanticOutlinePreferences
	{
		/// <summary>
		/// Read by AreChildrenSuppressed; the true default hides children of Rulers nodes.
		/// </summary>
		public bool HideDebugNodes = true;
		public bool FilterOutUnchangedItems;
		public bool CollapseUnchangedItems;
	}
}
