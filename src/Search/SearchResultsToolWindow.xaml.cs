/*
 * Shows the results of a search operation as a filterable node tree inside a tool window.
 * AttachSearchOperation resets the window's state. For a ResultSetOperation it then fills the tree
 * at once, one SearchResultNode per segment. For an IExtendedSource it subscribes to the source
 * and appends one FileNode per new entry as the source grows, driven by the source's Updated event
 * or, while the source is dirty, by a 500 ms polling timer. The mouse and button handlers forward
 * to the model and report any exception to AppHost.
 */
using MeldeTia.Text;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalmeZa.Documents;

namespace GardaTec.Search
{
	public partial class SearchResultsToolWindow : UserControl
	{
		/// <summary>
		/// Private, so the control is built by its model's constructor, which passes itself in;
		/// Model is assigned before InitializeComponent runs.
		/// </summary>
		private SearchResultsToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		public partial class ModelImpl : NotifyingModel, IToolWindow, DocumentHost, IDisposable
		{
			public string Name { get; private set; } = "Search results";
			/// <summary>
			/// View owned by this model; Control returns it, and it is handed to PollingTimer as
			/// the timer's owner.
			/// </summary>
			private SearchResultsToolWindow _Control;
			public FilteredNodeTree<SearchRelatedNodeBase> Tree { get; } = new FilteredNodeTree<SearchRelatedNodeBase>(true);
			public event EventHandler TitleChanged, RequestActivation, RequestClose;
			SearchRelatedNodeBase _SelectedNode;

			public SearchRelatedNodeBase SelectedNode
			{
				get { return _SelectedNode; }
				set { _SelectedNode = value; RaisePropertyChanged(nameof(SelectedNode)); }
			}

			public object Icon => PortableToolWindowType.SearchResults;
			public object Control => _Control;
			public IDocumentRegistry SystematicNode { get; }
			public ModelImpl(IWorkspace service, IDocumentManager container)
			{
				SystematicNode = container;
				_Control = new SearchResultsToolWindow(this);
				_IDE = service;
			}

			IExtendedSource _AttachedMultiSearch;
			PollingTimer _UpdateTimer;
			readonly IWorkspace _IDE;

			/// <summary>
			/// How many of the source's entries are already in the tree, so each update appends
			/// only the rest; with 12 entries and a count of 8, the next update adds entries 8 to
			/// 11.
			/// </summary>
			int _LastKnownMultiFileItemCount;

			/// <summary>
			/// Switches the window to a new operation: it renames and retitles the window, drops
			/// the old timer, status and subscription, then loads or attaches the new results.
			/// </summary>
			public void AttachSearchOperation(INamedEntity operation)
			{
				Name = operation.Name;
				TitleChanged?.Invoke(this, EventArgs.Empty);
				_LastKnownMultiFileItemCount = 0;
				// Stops polling the previous source before a new one is attached.
				ActionDisposable.Dispose(ref _UpdateTimer);
				SearchStatus = null;
				MoreResultsText = null;
				CanStop = false;
				// Unsubscribes the previous source so its later updates cannot append to the new
				// tree.
				if(_AttachedMultiSearch != null)
				{
					_AttachedMultiSearch.Updated -= MultiSearch_Updated;
					_AttachedMultiSearch = null;
				}

				if(operation is ResultSetOperation op)
				{
					var results = op.GetSegments();
					var refPath = op.Path;
					using(Tree.Begin(false))
					{
						Tree.Nodes.Clear();
						foreach(var r in results)
							Tree.Nodes.Add(new SearchResultNode(this, refPath, r));
					}
				}
				else if(operation is IExtendedSource op2)
				{
					Tree.Nodes.Clear();
					_AttachedMultiSearch = op2;
					op2.Updated += MultiSearch_Updated;
					// A source that is not dirty already has all its entries, so they are added
					// now with force. Otherwise a timer polls every 500 ms with force false, which
					// lets auto-refresh suspension apply.
					if(!op2.IsDirty)
					{
						UpdateMultiFileOperation(true);
					}
					else
						_UpdateTimer = new PollingTimer(_Control, 500, () => UpdateMultiFileOperation(false));
				}
			}

			private void MultiSearch_Updated(object sender, EventArgs e)
			{
				UpdateMultiFileOperation(true);
			}

			public StatusReport SearchStatus
			{
				get { return _SearchStatus; }
				private set { _SearchStatus = value; RaisePropertyChanged(nameof(SearchStatus)); }
			}

			public string MoreResultsText
			{
				get { return _MoreResultsText; }
				private set { _MoreResultsText = value; RaisePropertyChanged(nameof(MoreResultsText)); }
			}

			public bool CanStop
			{
				get { return _CanStop; }
				private set { _CanStop = value; RaisePropertyChanged(nameof(CanStop)); }
			}

			private StatusReport _SearchStatus;
			private bool _AutoRefreshSuspended;
			private string _MoreResultsText;
			private bool _CanStop;

			/// <summary>
			/// Appends entries past _LastKnownMultiFileItemCount to the tree, or only reports how
			/// many are waiting when auto-refresh is suspended and force is false; then it copies
			/// the source's status and dirty flag.
			/// </summary>
			public void UpdateMultiFileOperation(bool force)
			{
				var op = _AttachedMultiSearch;
				if(op != null)
				{
					DateTime stamp = DateTime.Now;
					// A null Entries array counts as empty, so nothing is added.
					var files = op.Entries ?? new MultiFileResult[0];
					if(files.Length > _LastKnownMultiFileItemCount)
					{
						// If suspended and not forced, 15 entries with 10 known gives "5 more
						// files found", and the count is left at 10 so a forced call adds all five
						// later.
						if(force || !_AutoRefreshSuspended)
						{
							using(Tree.Begin(false))
								for(int i = _LastKnownMultiFileItemCount; i < files.Length; i++)
								{
									var file = files[i];
									try
									{
										Tree.Nodes.Add(new FileNode(this, file));
									}
									catch { }
								}
							_LastKnownMultiFileItemCount = files.Length;
							MoreResultsText = null;
						}
						else
							MoreResultsText = string.Format("{0} more files found", files.Length - _LastKnownMultiFileItemCount);
					}

					// A pass that took over 200 ms sets the suspension flag, so later timer ticks
					// only update MoreResultsText. The Updated event and the Refresh button still
					// add nodes, because they pass force.
					if((DateTime.Now - stamp).TotalMilliseconds > 200)
						_AutoRefreshSuspended = true;
					SearchStatus = op.Settings;
					// The Stop button's availability follows whether the source is still dirty.
					CanStop = op.IsDirty;
				}
			}

			public abstract class SearchRelatedNodeBase : FilterableNode<SearchRelatedNodeBase, Mode>
			{
				public SearchRelatedNodeBase(string name) : base(Mode.On, name) { }

				public abstract void GoTo(IWorkspace service);

				public virtual string LineNumberText => null;
				public bool IsDocument { get; protected set; }
			}

			public class SearchResultNode : SearchRelatedNodeBase
			{
				protected readonly ModelImpl _Model;
				private readonly TextFragment _Quote;
				private readonly DocumentPath _Path;
				private ColoredTextBlockCollection _NormalBlocks;

				public override string LineNumberText => string.Format("{0}", _Quote.Line + 1);

				/// <summary>
				/// The node name is "file:line" with the same one-based line, for example "a.cs:5".
				/// </summary>
				public SearchResultNode(ModelImpl model, DocumentPath path, TextFragment match) : base(string.Format("{0}:{1}", path.FileName, match.Line + 1))
				{
					_Model = model;
					_Quote = match;
					_Path = path;
					_NormalBlocks = _Quote.ToColoredBlocks(Mode.On);
				}

				public override ColoredTextBlockCollection HighlightBlocks => _NormalBlocks;

				/// <summary>
				/// The match is a case-insensitive substring test on the quoted text. A null Text
				/// makes the lifted comparison false, so the result is Medium, the same as a miss.
				/// </summary>
				public override FilterMatch ApplyTextFilter(string filter)
				{
					if(_Quote.Text?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						return FilterMatch.FromStatus(LogLevel2.None);
					return FilterMatch.FromStatus(LogLevel2.Medium);
				}

				public override void GoTo(IWorkspace service)
				{
					service.Locate(_Path, _Quote.Line, _Quote.StartOffset);
				}
			}

			public partial class FileNode : SearchRelatedNodeBase
			{
				private readonly MultiFileResult _Rec;

				/// <summary>
				/// Named by the file's full path and marked as a document node.
				/// </summary>
				public FileNode(ModelImpl model, MultiFileResult rec) : base(rec.File.FullPath)
				{
					_Rec = rec;
					IsDocument = true;
				}

				/// <summary>
				/// Falls back to a single plain block of the full path when the base class supplies
				/// no highlight blocks.
				/// </summary>
				public override ColoredTextBlockCollection HighlightBlocks => base.HighlightBlocks ?? ColoredTextBlockCollection.MakeSimple(_Rec.File.FullPath);

				public override void GoTo(IWorkspace service)
				{
					// Passes -1 for both line and offset, while SearchResultNode passes the
					// match's line and start offset.
					service.Locate(_Rec.File, -1, -1);
				}
			}

			public void Dispose()
			{
			}

			public void OnFocusStateChanged(PriorityLevel argument)
			{
			}

			public void GoToSelectedItem()
			{
				// Navigates from the tree's own selected node, not from this model's SelectedNode
				// property.
				Tree.SelectedNode?.GoTo(_IDE);
			}

			internal void StopActiveOperation()
			{
				// Calls Refresh on the attached source; it does nothing when no multi-file source
				// is attached.
				_AttachedMultiSearch?.Refresh();
			}
		}

		private void TreeView_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			try { Model.GoToSelectedItem(); }
			catch(Exception ex) { AppHost.Report(this, ex); }
		}

		private void GoToMatch_Click(object sender, RoutedEventArgs e)
		{
			try { Model.GoToSelectedItem(); }
			catch(Exception ex) { AppHost.Report(this, ex); }
		}

		/// <summary>
		/// Forces an update, so pending files are added even while auto-refresh is suspended.
		/// </summary>
		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			try { Model.UpdateMultiFileOperation(true); }
			catch(Exception ex) { AppHost.Report(this, ex); }
		}

		private void Stop_Click(object sender, RoutedEventArgs e)
		{
			try { Model.StopActiveOperation(); }
			catch(Exception ex) { AppHost.Report(this, ex); }
		}
	}
}
