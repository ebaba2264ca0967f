/*
 * Keeps a semantic outline of an editor document in step with the caret. Each loaded raw outline
 * is flattened into top-level presentable nodes, diffed against base nodes while a comparison
 * scope is active, and published through NodeChanges and the row host view. Caret moves from the
 * editor surface are mapped through the forked session and located among the presentable nodes;
 * this picks the current node and tracks its ancestors for expansion. MoveCaret suppresses the
 * echo of its own anchor change. Candidate providers created before the outline reaches their
 * requested version wait on OutlineLoaded and retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Text;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

public class CaretOutlineController : IDisposable
{
	private OutlineDocument myDocument;
	private ISession mySession;
	private readonly IEditorSurface2 myEditorSurface;
	private readonly IEditorDocument myEditorDocument;
	private readonly IVisitor2 myVisitor;
	public readonly IPool<SemanticOutlinePreferences> Preferences;
	private PresentableSemanticOutlineNode[] myPresentableNodes;
	private IExpansionTracker myExpansionTracker;
	private PresentableSemanticOutlineNode myCaretNode;
	private SemanticOutlineDiff myDiff;
	private IRowUpdater myRowHostView;
	private ComparisonScope myComparison;
	private bool myComparisonApplied;
	private bool myIsComparing;
	private IInvalidator myViewSettings;
	private FilterableItems myActiveSelection;
	private ILinkHandler[] myHighlights;
	private bool myIsEnabled;
	private IValueInspector mySourceReference;

	public PresentableSemanticOutlineNode[] PresentableNodes
	{
		get { return myPresentableNodes; }
		private set { myPresentableNodes = value; }
	}

	public event EventHandler CoordinatesChanged;

	/// <summary>
	/// Builds a suffix such as " (+3, -1)". Added 3 and deleted 0 gives the blocks " (", "+3" and
	/// ")". The method returns null only when both counts are zero, and a count that is not
	/// positive adds no number block.
	/// </summary>
	public static ColoredTextBlockCollection BuildDiffSummary(int added, int deleted)
	{
		if (added == 0 && deleted == 0)
			return null;
		List<ColoredTextBlock> blocks = new List<ColoredTextBlock> { new ColoredTextBlock(" (", 0, 0) };

		if (added > 0)
			blocks.Add(new ColoredTextBlock("+" + added, (int)DiffTextKind.Added, 0));
		if (added > 0 && deleted > 0)
			blocks.Add(new ColoredTextBlock(", ", 0, 0));
		if (deleted > 0)
			blocks.Add(new ColoredTextBlock("-" + deleted, (int)DiffTextKind.Deleted, 0));
		blocks.Add(new ColoredTextBlock(")", 0, 0));
		return new ColoredTextBlockCollection(typeof(DiffTextKind), blocks.ToArray());
	}

	/// <summary>
	/// Holds expansion state per node; NodeStates converts it to and from OutlineNodeState records.
	/// </summary>
	public readonly ExpansionStateStore RowStore = new ExpansionStateStore();
	/// <summary>
	/// Stays Invalid until the first caret event, so LoadOutline and the RowHostView setter redo
	/// the caret lookup only after the caret has been seen.
	/// </summary>
	private SourceCoordinates myCaretCoordinates = SourceCoordinates.Invalid;
	private readonly EventRaiser<CaretOutlineController, NodeListEventArgs, EditMode> myNodeChanges = new EventRaiser<CaretOutlineController, NodeListEventArgs, EditMode>();
	/// <summary>
	/// Held by MoveCaret so that the CaretMoved event caused by setting Anchor is ignored.
	/// </summary>
	private ScopeCounter myCaretScope = new ScopeCounter();

	public CaretOutlineController(IEditorSurface2 editorSurface, IEditorDocument editorDocument, IVisitor2 visitor, IPool<SemanticOutlinePreferences> prefs)
	{
		myEditorSurface = editorSurface;
		myEditorDocument = editorDocument;
		myVisitor = visitor;
		Preferences = prefs;
		// Dispose removes this handler.
		myEditorSurface.CaretMoved += OnCaretChanged;
	}

	private void OnCaretChanged(SourceCoordinates coordinates)
	{
		// The caret was moved by this controller through MoveCaret, so the stored coordinates and
		// caret node are left unchanged.
		if (myCaretScope.IsHeld)
			return;
		myCaretCoordinates = coordinates;
		UpdateSelectedNode(coordinates);
	}

	public PresentableSemanticOutlineNode CaretNode
	{
		get { return myCaretNode; }
		private set { myCaretNode = value; }
	}

	public event EventHandler<KeyedEventArgs<PresentableSemanticOutlineNode, CaretArgsBase>> CurrentNodeChanged;

	/// <summary>
	/// Raises no event when the node is unchanged; the event args carry the new node, the details
	/// and the previous node.
	/// </summary>
	public void SetCaretNode(PresentableSemanticOutlineNode node, CaretArgsBase details)
	{
		if (CaretNode == node)
			return;
		var prev = CaretNode;
		CaretNode = node;
		CurrentNodeChanged?.Invoke(this, new KeyedEventArgs<PresentableSemanticOutlineNode, CaretArgsBase>(node, details, prev));
	}

	private void UpdateSelectedNode(SourceCoordinates coordinates)
	{
		// A forked session maps the coordinates across edits. If it cannot map them, the previous
		// caret node stays. With no session the result is null rather than false, so the raw
		// coordinates are used.
		if (((ISelectionHandler)mySession)?.TryMove(ref coordinates, false, ChangeTracker.MappingMode.Default) == false)
			return;
		// The lookup is skipped when neither a row view nor a CurrentNodeChanged handler would
		// consume it.
		if (RowHostView != null || CurrentNodeChanged != null)
		{
			var highlight = SemanticNodeLocator.LocateHighlight(coordinates, CaretNode, PresentableNodes);
			highlight.BuildRange();
			// Row updates are batched for the whole swap; using on a null reference is allowed
			// when there is no view.
			using (RowHostView?.HoldRowUpdating())
			{
				// A fresh tracker is built on each move and replaces the previous one only if a
				// node is found.
				var newTracker = RowStore.CreateFilterScope("caret");
				if (highlight.Node != null)
				{
					PresentableSemanticOutlineNode rootNode = null;

					// Chain entries before the first one with the Basic flag are skipped. That
					// first one becomes the reported caret node, and each later entry is tracked.
					// If none has the flag, rootNode stays null.
					foreach (var node in highlight.Node.WalkParentChain(true).SkipWhile(x => (x.InnerNode.Flags & EditorFeatures.Basic) == 0))
					{
						if (rootNode == null)
							rootNode = node;
						if (node != rootNode)
							newTracker.Track(node);
					}

					// The old tracker is disposed next, so a highlighted node it was tracking is
					// carried over into the new one.
					if (myExpansionTracker?.IsTracking(highlight.Node) == true)   //Should stay in viewport
						newTracker.Track(highlight.Node);
					ActionDisposable.Dispose(ref myExpansionTracker);
					myExpansionTracker = newTracker;
					SetCaretNode(rootNode, new CaretChangeArgs());
				}
				else
				{
					// No node under the caret: the unused tracker is discarded, the previous
					// tracker is kept and the caret node is cleared.
					ActionDisposable.Dispose(ref newTracker);
					SetCaretNode(null, new CaretChangeArgs());
				}
			}
		}
	}

	/// <summary>
	/// Nodes with the Completion flag are replaced by their own flattened children, and nodes with
	/// only the Diagnostics flag are dropped with their subtrees. For a root [A(Completion){B,
	/// C(Diagnostics)}, D] the result is B, D.
	/// </summary>
	internal static IEnumerable<OutlineNode> FlattenNodes(IEnumerable<OutlineNode> children)
	{
		if (children == null)
			yield break;
		foreach (var n in children)
		{
			if ((n.Flags & EditorFeatures.Completion) != 0)
				foreach (var n2 in FlattenNodes(n.Children.Items))
					yield return n2;
			else if ((n.Flags & EditorFeatures.Diagnostics) == 0)
				yield return n;
		}
	}

	/// <summary>
	/// Builds new wrappers without diffing and does not store them in PresentableNodes.
	/// </summary>
	public PresentableSemanticOutlineNode[] BuildPresentableNodes()
	{
		return FlattenNodes(myDocument?.root.Items).Select(node => new PresentableSemanticOutlineNode(null, this, node, null)).ToArray();
	}

	public PriorityEventSource<CaretOutlineController, NodeListEventArgs, EditMode> NodeChanges => myNodeChanges;

	/// <summary>
	/// While a comparison is active, only the first load after BeginComparison is applied. Later
	/// loads return at once until the scope ends.
	/// </summary>
	public void LoadOutline(IIndexed rawOutline, ISession session, int idx)
	{
		if (myComparison != null)
		{
			if (myComparisonApplied)
				return;
			myComparisonApplied = true;
		}
		myDocument = OutlineDocument.Create(rawOutline);
		// The previous fork is released; the new fork is owned here until the next load or
		// Dispose.
		ActionDisposable.Dispose(ref mySession);
		mySession = session?.Fork();
		SourceReference = (rawOutline as IStyledItem)?.Style;

		using (RowHostView?.HoldRowUpdating())
		{
			// Old node references are released before the new wrappers are created.
			RowStore.ReleaseNodeReferences();
			SemanticOutlineBuilder builder = myComparison?.CreateBuilder();
			IEnumerable<OutlineNode> nodes = FlattenNodes(myDocument?.root.Items);

			PresentableSemanticOutlineNode[] refArray;
			// A builder exists only when the comparison has base nodes, in which case the nodes
			// are diffed against them.
			if (builder != null)
				refArray = builder.BuildDiffNodes(nodes, null);
			else
				refArray = nodes.Select(node => new PresentableSemanticOutlineNode(null, this, node, null)).ToArray();
			// With a comparison but no builder, the diff view and change outline are still built
			// over the undiffed nodes.
			if (refArray != null && myComparison != null)
			{
				PresentableSemanticOutlineNode newNode = SemanticOutlineBuilder2.BuildChangeOutline(myComparison.comparisonOptions, this, refArray);
				if (newNode != null)
					refArray = refArray.AppendSlow(newNode).ToArray();
				FoldingContextView = new SemanticOutlineDiff(refArray, myComparison.comparisonOptions, mySession, idx);
			}
			else
				FoldingContextView = null;
			// A lone top-level node is expanded so that its contents show.
			if (refArray != null && refArray.Length == 1 && !refArray[0].IsExpanded)
				refArray[0].SetIsExpandedFromGUIThread(true, ExpandReason.Manual);
			// Handlers get the new array in the event args, while PresentableNodes still returns
			// the previous array during this call.
			myNodeChanges.Raise(this, new NodeListEventArgs(refArray));
			PresentableNodes = refArray;
			IsComparing = builder != null;
			RowHostView?.OnNodesChanged();
		}

		// Relocates the remembered caret against the rebuilt nodes.
		if (myCaretCoordinates.Valid)
			UpdateSelectedNode(myCaretCoordinates);

		// Lets waiting candidate providers retry their snapshot.
		OutlineLoaded?.Invoke();
	}

	private event Action OutlineLoaded;

	public SemanticOutlineDiff FoldingContextView
	{
		get { return myDiff; }
		// NotifyNodesChanged runs only when the diff instance actually changes.
		private set
		{
			if (value == myDiff)
				return;
			myDiff = value;
			NotifyNodesChanged();
		}
	}

	public IRowUpdater RowHostView
	{
		get { return myRowHostView; }
		// Attaching a view runs the caret lookup at once, so the current node shows without
		// waiting for a caret move.
		set
		{
			myRowHostView = value;
			if (myCaretCoordinates.Valid)
				UpdateSelectedNode(myCaretCoordinates);
		}
	}

	public void Dispose()
	{
		myEditorSurface.CaretMoved -= OnCaretChanged;
		ActionDisposable.Dispose(ref myExpansionTracker);
		ActionDisposable.Dispose(ref mySession);
	}

	public void MoveCaret(SourceCoordinates coordinates)
	{
		// The scope makes OnCaretChanged ignore the CaretMoved event raised here, so
		// myCaretCoordinates is not updated. CoordinatesChanged fires after the scope is released.
		using (myCaretScope.AcquireScope())
		{
			myEditorSurface.Anchor = coordinates;
		}
		CoordinatesChanged?.Invoke(this, EventArgs.Empty);
	}

	public OutlineNode[] GetUnfilteredNodes()
	{
		var nodes = PresentableNodes;
		if (nodes == null)
			return null;
		// Returns the wrapped outline nodes with placeholder nodes left out, or null before any
		// load.
		return nodes.Select(n => n.InnerNode).Where(n => !SemanticOutlineBuilder2.IsPlaceholderNode(n)).ToArray();
	}

	/// <summary>
	/// Clears the comparison and strips highlights from the current nodes; the nodes are not
	/// rebuilt until the next load.
	/// </summary>
	private void EndComparison()
	{
		myComparison = null;
		myComparisonApplied = false;
		foreach (var node in PresentableNodes.EnsureNotNull())
			node.StripComparisonHighlightsRecursively();
	}

	/// <summary>
	/// Without explicit base nodes, the current unfiltered nodes are taken as the base at this
	/// point. The next LoadOutline diffs against them.
	/// </summary>
	public IDisposable BeginComparison(TextDiff diff, OutlineNode[] baseNodes)
	{
		var scope = new ComparisonScope(this, baseNodes ?? GetUnfilteredNodes(), diff);
		myComparison = scope;
		myComparisonApplied = false;
		return scope;
	}

	public OutlineNodeState[] NodeStates
	{
		get
		{
			return DataExtensions.ArraySelect(RowStore.ExpandedNodes, it => new OutlineNodeState { ID = it.Name, IsExpanded = it.IsEnabled });
		}
		set
		{
			// Null clears the stored expansion records.
			RowStore.ExpandedNodes = value != null ? DataExtensions.ArraySelect(value, it => new FlagRecord { Name = it.ID, IsEnabled = it.IsExpanded }) : null;
		}
	}

	public bool IsComparing
	{
		get { return myIsComparing; }
		private set { myIsComparing = value; }
	}

	public IInvalidator ViewSettings
	{
		get { return myViewSettings; }
		set { myViewSettings = value; }
	}

	public bool CollapseUnchanged
	{
		get { return Preferences.Current.CollapseUnchangedItems; }
		set
		{
			if (value == Preferences.Current.CollapseUnchangedItems)
				return;
			// The preference is written through the acquired instance before the visitor is
			// notified.
			var pref = Preferences.Acquire();
			pref.CollapseUnchangedItems = value;
			NotifyNodesChanged();
		}
	}

	private void NotifyNodesChanged()
	{
		// The visitor receives the diff only while unchanged items are collapsed, and null
		// otherwise.
		myVisitor?.Visit(CollapseUnchanged ? myDiff : null);
	}

	public SourceCoordinates MapCoordinates(SourceCoordinates origin, ChangeTracker.MappingMode direction = ChangeTracker.MappingMode.Default)
	{
		// Invalid coordinates, or a missing session, pass through unmapped.
		if (!origin.Valid)
			return origin;

		if (mySession != null)
			origin = ((ISelectionHandler)mySession).Move(origin, direction, false, false);
		return origin;
	}

	public OutlineDocument GetOutlineForVersion(int version)
	{
		var document = myDocument;
		// Returns null when there is no document or when its version differs from the one asked
		// for.
		if (document?.Version != version)
			return null;
		return document;
	}

	public OutlineNode FindInnerNode(QualifiedTypeName name)
	{
		return myDocument?.FindNode(name);
	}

	public IResourceLocation CreateCandidateProvider(SourceCoordinates coordinate, int idx, PersistentScope persistentScope)
	{
		return new CandidateProvider(this, myEditorDocument?.Path ?? default(DocumentPath), coordinate, idx, persistentScope);
	}

	public DocumentScopeSource ResolveNodeLocation(OutlineNode node)
	{
		return OutlineDocument.FindLocation(node, myEditorDocument?.Path ?? default(DocumentPath));
	}

	public void SetHighlights(ILinkHandler[] handlers)
	{
		Highlights = handlers;
		HighlightsChanged?.Invoke(this, handlers);
	}

	public PresentableSemanticOutlineNode[] CloneTopLevelNodes()
	{
		return DataExtensions.ArraySelect(PresentableNodes, x => new PresentableSemanticOutlineNode(null, this, x.InnerNode, null));
	}

	public FilterableItems ActiveSelection
	{
		get { return myActiveSelection; }
		private set { myActiveSelection = value; }
	}

	public event PairHandler<CaretOutlineController, FilterableItems> SelectionChanged;

	public void SetSelection(FilterableItems selection)
	{
		ActiveSelection = selection;
		SelectionChanged?.Invoke(this, selection);
	}

	public event PairHandler<CaretOutlineController, ILinkHandler[]> HighlightsChanged;

	public ILinkHandler[] Highlights
	{
		get { return myHighlights; }
		private set { myHighlights = value; }
	}

	public bool IsEnabled
	{
		get { return myIsEnabled; }
		set { myIsEnabled = value; }
	}

	public IValueInspector SourceReference
	{
		get { return mySourceReference; }
		private set { mySourceReference = value; }
	}

	public class CaretChangeArgs : CaretArgsBase
	{
	}

	public class ComparisonScope : IDisposable
	{
		private readonly CaretOutlineController myOwner;
		public readonly OutlineNode[] baseNodes;
		public readonly TextDiff comparisonOptions;

		public ComparisonScope(CaretOutlineController owner, OutlineNode[] baseNodes, TextDiff comparisonOptions)
		{
			myOwner = owner;
			this.baseNodes = baseNodes;
			this.comparisonOptions = comparisonOptions;
		}

		public void Dispose()
		{
			// A later BeginComparison replaces this scope, so disposing a stale scope does not end
			// the newer comparison.
			if (myOwner.myComparison == this)
				myOwner.EndComparison();
		}

		internal SemanticOutlineBuilder CreateBuilder()
		{
			// Without base nodes, LoadOutline shows the nodes undiffed.
			if (baseNodes == null)
				return null;
			return new SemanticOutlineBuilder(myOwner, comparisonOptions, baseNodes);
		}
	}

	private class CandidateProvider : IResourceLocation
	{
		private CaretOutlineController myOwner;
		private readonly DocumentPath myDocumentPath;
		private readonly SourceCoordinates myCoordinates;
		private int myIdx;
		private readonly PersistentScope myScope;
		private DocumentScopeSource[] myItems;

		public CandidateProvider(CaretOutlineController owner, DocumentPath documentPath, SourceCoordinates coordinates, int idx, PersistentScope persistentScope)
		{
			myOwner = owner;
			myDocumentPath = documentPath;
			myCoordinates = coordinates;
			myIdx = idx;
			myScope = persistentScope;
			// Null means the outline has not reached the requested version. The provider then
			// retries on each load until it gets items, unsubscribes and raises Changed.
			Items = GetSnapshot();
			if (Items == null)
				myOwner.OutlineLoaded += GetSnapshotAfterOutlineLoaded;
		}

		private void GetSnapshotAfterOutlineLoaded()
		{
			Items = GetSnapshot();
			if (Items != null)
			{
				myOwner.OutlineLoaded -= GetSnapshotAfterOutlineLoaded;
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}

		public DocumentPath Path => myDocumentPath;

		public SourceCoordinates Position => myCoordinates;

		public DocumentScopeSource[] Items
		{
			get { return myItems; }
			private set { myItems = value; }
		}

		public event EventHandler Changed;

		private DocumentScopeSource[] GetSnapshot()
		{
			try
			{
				// Returns null while the document version is below idx. With no document, the
				// lifted comparison is false and the lookup goes ahead.
				if (myOwner?.myDocument?.Version < myIdx)
					return null;

				var result = SemanticNodeLocator.LocateHighlight(Position, null, myOwner.PresentableNodes);
				QualifiedTypeName scopeNode = myScope.Node;
				var nodes = new List<DocumentScopeSource>();

				if (result.Node != null)
				{
					// Walks up from the innermost node, keeping only nodes with the Overlays flag.
					// A kept node matching the persistent scope node clears scopeNode, so that
					// node is not appended again below.
					for (var node = result.Node.InnerNode; node != null; node = node.Parent)
					{
						if ((node.Flags & EditorFeatures.Overlays) != 0)
						{
							var source = new DocumentScopeSource(Path, node);
							nodes.Add(source);
							if (source.SourceNode.Matches(scopeNode))
								scopeNode = default(QualifiedTypeName);
						}
					}
				}

				// Adds the document-level entry, then reverses the list so it reads outermost
				// first. Caret in method M of class C, both with Overlays: M, C, document becomes
				// document, C, M.
				nodes.Add(new DocumentScopeSource(Path, null));
				nodes.Reverse();

				// A persistent scope node that was not on the caret's chain is appended last, if
				// the document still contains it.
				if (scopeNode.HasSegments && myOwner.myDocument != null)
				{
					var scopedNode = myOwner.myDocument.FindNode(scopeNode);
					if (scopedNode != null)
						nodes.Add(new DocumentScopeSource(Path, scopedNode));
				}
				return nodes.ToArray();
			}
			catch
			{
				// Any failure yields an empty array rather than null, so the provider does not
				// keep waiting for later loads.
				return new DocumentScopeSource[0];
			}
		}
	}
}
