/*
 * Shows symbol search results as a tree of files and their matching lines, and turns user actions
 * into navigation, cancellation, sorting and export. The control is created by its nested model.
 * The model receives a running item source through AttachGoToOperation and waits for its Changed
 * event. It then builds one document grouping node per file with one quote node per result, and
 * sorts them with CompareNodes. The model shares its preference pool with its nodes, so the
 * quote-or-name display and the sort mode are read live whenever text or order is computed. A
 * separate subscription to the annotation model's SelectionChanged keeps the search status
 * property refreshed while a state is present.
 */
using MeldeTia.Text;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Trees;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardaTec.Search
{
	public partial class SymbolResultsToolWindow : UserControl
	{
		/// <summary>
		/// The model is assigned before InitializeComponent, so the property is already set while
		/// the markup is loaded.
		/// </summary>
		public SymbolResultsToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		/// <summary>
		/// Each UI handler forwards to the model and passes any exception to AppHost.Report instead
		/// of letting it escape the event.
		/// </summary>
		private void TreeView_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Model.GoToSelectedItem();
			}
			catch (Exception ex)
			{
				AppHost.Report(this, ex);
			}
		}

		private void GoToMatch_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.GoToSelectedItem();
			}
			catch (Exception ex)
			{
				AppHost.Report(this, ex);
			}
		}

		private void BasicStatusPresenter_CancelClicked(object sender, EventArgs e)
		{
			try
			{
				Model.CancelActiveOperation();
			}
			catch (Exception ex)
			{
				AppHost.Report(this, ex);
			}
		}

		/// <summary>
		/// The clicked column's binding path becomes the tag that CycleSortMode uses to pick the
		/// next sort mode.
		/// </summary>
		private void GridTreeView_HeaderClicked(object sender, HeaderClickedEventArgs e)
		{
			try
			{
				Model.CycleSortMode(e.ColumnBindingPath);
			}
			catch (Exception ex)
			{
				AppHost.Report(this, ex);
			}
		}

		private void ViewTree_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.ExportSymbolTree();
			}
			catch (Exception ex)
			{
				AppHost.Report(this, ex);
			}
		}

		/// <summary>
		/// Tool-window model that owns the control, the result tree, the current item source and
		/// the subscription to the annotation model.
		/// </summary>
		public class ModelImpl : NotifyingModel, IToolWindow, DocumentHost, IDisposable
		{
			private readonly SymbolResultsToolWindow _Control;
			private readonly IPool<SymbolResultsToolWindowPreferences> _Preferences;
			private readonly IWorkspace _IDE;
			private readonly IAnnotationModel _Publisher;
			/// <summary>
			/// Starts as References and is replaced by the session title when a source is attached,
			/// followed by TitleChanged.
			/// </summary>
			public string Name { get; private set; } = "References";
			public FilteredNodeTree<SymbolRelatedNodeBase> Tree { get; } = new FilteredNodeTree<SymbolRelatedNodeBase>(true);

			public ModelImpl(IWorkspace ide, IDocumentManager systematicNode, IAnnotationModel publisher)
			{
				SystematicNode = systematicNode;
				_Publisher = publisher;
				_Control = new SymbolResultsToolWindow(this);
				_IDE = ide;
				// The same rented preference object is read by CompareNodes, CycleSortMode,
				// ApplyResults and every QuoteNode.
				_Preferences = ((IPoolProvider)ide.Tag.Storage).Rent<SymbolResultsToolWindowPreferences>();
				publisher.SelectionChanged += Publisher_ActiveGlobalOperationChanged;
			}

			/// <summary>
			/// Refreshes the status once and drops any previous polling timer. While a new state is
			/// present, it polls UpdateStatus with an interval of 500, so SearchStatus keeps
			/// re-raising change notifications.
			/// </summary>
			private void Publisher_ActiveGlobalOperationChanged(IAnnotationModel p, IBreakpointHost state)
			{
				UpdateStatus();
				ActionDisposable.Dispose(ref _UpdateTimer);
				if (state != null)
					_UpdateTimer = PollingTimer.Create(_Control, 500, UpdateStatus, null);
			}
			/// <summary>
			/// With quotes off the label is the formatter's name for the item; with quotes on it is
			/// the text of the result's Return.
			/// </summary>
			private string ComputeQuoteName(EditorAwareQueryResult result, IPathResolver2 formatter)
			{
				if (!_Preferences.Current.ShowQuotesInsteadOfSymbolNames)
					return formatter.Resolve(result.Item, ExtraFlags.Enabled);
				else
					return result.Return.Text;
			}

			public bool ShowQuotes
			{
				get { return _Preferences.Current.ShowQuotesInsteadOfSymbolNames; }
				// The flag is saved before text is recomputed, because each QuoteNode reads the
				// preference when it rebuilds Name and HighlightBlocks; the recursive walk updates
				// nodes already in the tree.
				set
				{
					_Preferences.Current.ShowQuotesInsteadOfSymbolNames = value;
					_Preferences.Acquire();
					RaisePropertyChanged(nameof(ShowQuotes));
					foreach (var node in Tree.Nodes)
						node.UpdateTextRecursively();
				}
			}
			public object Icon { get { return PortableToolWindowType.SymbolResults; } }
			public object Control => _Control;
			public IDocumentRegistry SystematicNode { get; }
			public StatusReport SearchStatus { get { return _Publisher.Focus?.Owner; } }
			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public void Dispose()
			{

			}

			public void OnFocusStateChanged(PriorityLevel s)
			{
			}

			public void GoToSelectedItem()
			{
				Tree.SelectedNode?.GoTo(_IDE);
			}

			/// <summary>
			/// A null source is ignored and the current results stay. Otherwise the tree and
			/// fallback text are cleared, the title changes, and results are applied when the
			/// source raises Changed.
			/// </summary>
			public void AttachGoToOperation(IItemSource op)
			{
				if (op != null)
				{
					_ActiveGoToOperation = op;
					Tree.Nodes.Clear();
					FallbackText = null;
					DispatcherIntervalTimer t = null;

					// One-shot check after an interval of 1000: if this source is still the active
					// one and still busy, the window asks to be activated. Errors inside the
					// callback are swallowed.
					t = new DispatcherIntervalTimer(1000, delegate
					{
						try
						{
							if (_ActiveGoToOperation == op && op.IsBusy)
								RequestActivation?.Invoke(this, EventArgs.Empty);
							t.Stop();
						}
						catch
						{
						}
					}, true, null);
					// Both _ActiveGoToOperation and _ActiveGoToOp now point at op;
					// Operation_Finished compares the sender against the latter and unsubscribes
					// from the former.
					_ActiveGoToOp = op;
					Name = op.Session.Title;
					TitleChanged?.Invoke(this, EventArgs.Empty);
					op.Changed += Operation_Finished;
				}
			}

			/// <summary>
			/// Only the currently attached source triggers ApplyResults, and a Changed from an
			/// older source is ignored. The handler detaches on the first match, so results are
			/// applied once per attachment; any exception is swallowed.
			/// </summary>
			private void Operation_Finished(object sender, EventArgs e)
			{
				try
				{
					if (sender == _ActiveGoToOp)
					{
						_ActiveGoToOperation.Changed -= Operation_Finished;
						ApplyResults(true);
					}
				}
				catch
				{
				}
			}
			/// <summary>
			/// Reads all items from the active source and merges them into the tree under one node
			/// per file path.
			/// </summary>
			private void ApplyResults(bool activate)
			{
				var op = _ActiveGoToOp;
				if (op == null)
					return;
				int c = 0;
				var results = op.ReadItems(ref c);
				var formatter = op.Provider;
				using (Tree.Begin(false))
				{
					// Existing file nodes are indexed by path, so results for the same file land
					// under one node; a new path gets a node added both to the tree and to this
					// index.
					Dictionary<DocumentPath, DocumentGroupingNode> localTreeNodes = (from p in Tree.Nodes.OfType<DocumentGroupingNode>() select p).ToOverridingDictionary(p => p.Document.Path);
					foreach (var r in results.EnsureNotNull())
					{
						var fileName = r.File.Path;
						DocumentGroupingNode rec;
						if (!localTreeNodes.TryGetValue(fileName, out rec))
							Tree.Nodes.Add(rec = localTreeNodes[fileName] = new DocumentGroupingNode(this, r.File));
						rec.ChildNodes.Add(new QuoteNode(this, r, formatter));
					}
					Tree.Nodes.Sort(CompareNodes);
				}
				_SymbolSetName = op.Session.Title;
				// An empty tree shows the session title followed by ": no results."
				if (Tree.Nodes.Count == 0)
					FallbackText = op.Session.Title + ": no results.";
				// Example: one file with one match sets autoGo, so the editor jumps there without
				// activating the window. Two matches activate the window and, because
				// GoToBestResult defaults to true, still open the first match of the first sorted
				// file. With activate false or no matches, the window is only activated.
				if (activate && Tree.Nodes.Count > 0 && Tree.Nodes[0].ChildNodes.Count > 0)
				{
					bool autoGo = Tree.Nodes.Count == 1 && Tree.Nodes[0].ChildNodes.Count == 1;
					if (!autoGo)
						RequestActivation?.Invoke(this, EventArgs.Empty);
					if (autoGo || _Preferences.Current.GoToBestResult)
						Tree.Nodes[0].GoTo(_IDE);
				}
				else
					RequestActivation?.Invoke(this, EventArgs.Empty);
				RaisePropertyChanged(nameof(SearchStatus));
			}

			/// <summary>
			/// Non-document nodes sort before document nodes, and among themselves by ordinal name.
			/// Two document nodes are ordered newest first in Timestamp mode; every other mode
			/// orders them by full path, ignoring case.
			/// </summary>
			private int CompareNodes(SymbolRelatedNodeBase a, SymbolRelatedNodeBase b)
			{
				var doc1 = a as DocumentGroupingNode;
				var doc2 = b as DocumentGroupingNode;
				if (doc1 == default(DocumentGroupingNode) && doc2 == default(DocumentGroupingNode))
					return StringComparer.Ordinal.Compare(a.Name, b.Name);
				else if (doc1 != default(DocumentGroupingNode) && doc2 != default(DocumentGroupingNode))
				{
					if (_Preferences.Current.SortMode == ResultSortMode.Timestamp)
					{
						var tmp = doc1.Document.Timestamp; 
						// Negating the comparison reverses it, so a file stamped later sorts ahead
						// of an earlier one.
						return -tmp.CompareTo(doc2.Document.Timestamp);
					}
					else
						return StringComparer.OrdinalIgnoreCase.Compare(doc1.Document.Path.FullPath, doc2.Document.Path.FullPath);
				}
				else if (doc1 == default(DocumentGroupingNode))
					return -1;
				else
					return 1;
			}

			/// <summary>
			/// Base for all tree nodes: each starts in Mode.On with a display name, and subclasses
			/// supply navigation and an optional text refresh.
			/// </summary>
			public abstract class SymbolRelatedNodeBase : FilterableNode<SymbolRelatedNodeBase, Mode>
			{
				public SymbolRelatedNodeBase(string name) : base(Mode.On, name)
				{
				}
				public string LastEditedText { get; protected set; }

				public virtual string LineNumberText => null;
				public object Icon { get; protected set; }
				public abstract void GoTo(IWorkspace ide);
				protected virtual void DoUpdateText() { }
				/// <summary>
				/// Refreshes this node first, then every descendant depth-first.
				/// </summary>
				public void UpdateTextRecursively()
				{
					DoUpdateText();
					foreach (var child in ChildNodes)
						child.UpdateTextRecursively();
				}
			}
			/// <summary>
			/// Grouping node keyed by a file key; its name comes from the formatter, and its
			/// relative edit text tracks the newest document added.
			/// </summary>
			public class SymbolGroupingNode : SymbolRelatedNodeBase
			{
				private readonly IPathResolver2 _NameFormatter;
				public readonly FileKey IndexableName;
				public readonly string UniqueName;
				public DateTime MostRecentTimestamp { get; private set; }

				public SymbolGroupingNode(FileKey name, IPathResolver2 nameFormatter) : base(nameFormatter.Resolve(name, ExtraFlags.Enabled))
				{
					IndexableName = name;
					UniqueName = name.GetIndexableName(AccessFlags.ReadWrite);
					_NameFormatter = nameFormatter;
				}
				public override ColoredTextBlockCollection HighlightBlocks => base.HighlightBlocks;

				/// <summary>
				/// Navigating a group opens its first quote child; with no quote children nothing
				/// happens.
				/// </summary>
				public override void GoTo(IWorkspace ide)
				{
					ChildNodes.OfType<QuoteNode>().FirstOrDefault()?.GoTo(ide);
				}

				/// <summary>
				/// Only a later timestamp replaces the stored one, so LastEditedText follows the
				/// newest document; an equal or older stamp leaves it unchanged.
				/// </summary>
				internal void AddDocument(ResultDocument document)
				{
					if (document.Timestamp > MostRecentTimestamp)
					{
						MostRecentTimestamp = document.Timestamp;
						LastEditedText = RelativeTime.ToRelativeString(MostRecentTimestamp);
					}
				}
			}
			private string _MoreResultsText;
			public string MoreResultsText
			{
				get { return _MoreResultsText; }
				private set
				{
					_MoreResultsText = value;
					RaisePropertyChanged(nameof(MoreResultsText));
				}
			}
			/// <summary>
			/// Leaf node for one search result, keeping the record, the formatter and the quote's
			/// colored blocks, which are built once in the constructor.
			/// </summary>
			public class QuoteNode : SymbolRelatedNodeBase
			{
				private readonly SymbolResultsToolWindow.ModelImpl _Model;
				public readonly EditorAwareQueryResult Record;
				public readonly string IndexableName;
				private readonly IPathResolver2 _NameFormatter;
				private readonly ColoredTextBlockCollection _NormalBlocks;

				/// <summary>
				/// The base name is computed through the model, so the first label already follows
				/// the current quotes preference.
				/// </summary>
				public QuoteNode(SymbolResultsToolWindow.ModelImpl model, EditorAwareQueryResult r, IPathResolver2 nameFormatter) : base(model.ComputeQuoteName(r, nameFormatter))
				{
					Icon = r.Icon;
					_Model = model;
					Record = r;
					var item = Record.Item;
					// ExportSymbolTree groups results by this key.
					IndexableName = item.GetIndexableName(AccessFlags.ReadWrite);
					_NameFormatter = nameFormatter;
					_NormalBlocks = Record.Return.ToColoredBlocks(Mode.On);
				}

				/// <summary>
				/// Recomputes Name and announces HighlightBlocks, whose getter rereads the
				/// preference on each access.
				/// </summary>
				protected override void DoUpdateText()
				{
					Name = _Model.ComputeQuoteName(Record, _NameFormatter);
					RaisePropertyChanged(nameof(HighlightBlocks));
				}

				/// <summary>
				/// With quotes on, the precomputed quote blocks are returned; otherwise a plain
				/// block of the resolved symbol name is built on each read.
				/// </summary>
				public override ColoredTextBlockCollection HighlightBlocks => _Model._Preferences.Current.ShowQuotesInsteadOfSymbolNames ? _NormalBlocks : ColoredTextBlockCollection.MakeSimple(_NameFormatter.Resolve(Record.Item, ExtraFlags.Enabled));

				/// <summary>
				/// Shows Position.Line plus one, so a line value of 0 displays as 1.
				/// </summary>
				public override string LineNumberText => string.Format("{0}", Record.Position.Line + 1);

				public override void GoTo(IWorkspace ide)
				{
					ide.Locate(Record.File.Path, Record.Position.Line, Record.Position.CharOffset);
				}
			}
			/// <summary>
			/// File node grouping results by path; its label is the full path, and its relative
			/// text comes from the document's timestamp.
			/// </summary>
			public class DocumentGroupingNode : SymbolRelatedNodeBase
			{
				public DocumentGroupingNode(SymbolResultsToolWindow.ModelImpl model, ResultDocument file) : base(file.Path.FullPath)
				{
					Icon = MessageKind.Resumed;
					Document = file;
					LastEditedText = RelativeTime.ToRelativeString(file.Timestamp);
				}
				public override ColoredTextBlockCollection HighlightBlocks => base.HighlightBlocks;

				public ResultDocument Document { get; }
				/// <summary>
				/// Same behavior as the symbol group: opens the first quote child, if there is one.
				/// </summary>
				public override void GoTo(IWorkspace ide)
				{
					ChildNodes.OfType<QuoteNode>().FirstOrDefault()?.GoTo(ide);
				}
			}
			private string _FallbackText;
			private IItemSource _ActiveGoToOp;
			private string _SymbolSetName;
			private IItemSource _ActiveGoToOperation;
			private PollingTimer _UpdateTimer;

			public string FallbackText
			{
				get { return _FallbackText; }
				private set
				{
					_FallbackText = value;
					RaisePropertyChanged(nameof(FallbackText));
				}
			}
			/// <summary>
			/// Only raises the notification; SearchStatus reads the annotation model's focus on
			/// every access, so no value is cached.
			/// </summary>
			private void UpdateStatus()
			{
				RaisePropertyChanged(nameof(SearchStatus));
			}

			/// <summary>
			/// Does nothing when the annotation model has no focus.
			/// </summary>
			public void CancelActiveOperation()
			{
				_Publisher.Focus?.CanHandle(0);
			}

			/// <summary>
			/// A null tag moves FileName to SymbolType and any other mode to SymbolName; any
			/// non-null column tag selects Timestamp. The choice is stored, then the top-level
			/// nodes are re-sorted in place.
			/// </summary>
			public void CycleSortMode(string tag)
			{
				var mode = _Preferences.Current.SortMode;
				if (tag == null)
				{
					if (mode == ResultSortMode.FileName)
						mode = ResultSortMode.SymbolType;
					else
						mode = ResultSortMode.SymbolName;
				}
				else
					mode = ResultSortMode.Timestamp;
				_Preferences.Current.SortMode = mode;
				_Preferences.Acquire();
				using (Tree.Begin(false))
					Tree.Nodes.Sort(CompareNodes);
			}

			/// <summary>
			/// Collects every QuoteNode leaf, groups their records by indexable name, and hands the
			/// groups to the annotation model under the title of the last applied results.
			/// </summary>
			public void ExportSymbolTree()
			{
				var allResults = (from leaf in TreeExtensions.AllLeavesRecursively<SymbolRelatedNodeBase, Mode>(Tree.Nodes)
								  let result = leaf as QuoteNode
								  where result != null
								  group result by result.IndexableName into g
								  select new EditorAwareQueriesGroup(g.ArraySelect(r => r.Record))).ToArray();
				_Publisher?.Apply(new AllResultsPackage(_SymbolSetName, allResults));
			}
		}
	}
	/// <summary>
	/// Options read through the preference pool; GoToBestResult is on unless changed, which makes
	/// ApplyResults open the first match whenever it activates with several results.
	/// </summary>
	[Option("Editor/Find Symbol")]
	public class SymbolResultsToolWindowPreferences
	{
		public ResultSortMode SortMode;
		public bool ShowQuotesInsteadOfSymbolNames;
		public bool GoToBestResult = true;
	}
}
