/*
 * Hosts an interactive terminal panel. The WPF control routes keyboard, mouse, drag and button
 * events into ModelImpl, which owns the command-line buffer, the CommandHost that runs commands,
 * the directory and command histories and the environment sets. Typed commands are either handled
 * in-process ('cd ', set/export) or opened through the workspace on a background task, and the
 * editor stays disabled until the backend's IsRunningCommand turns false again.
 * DirectoryContentsModel lists the current directory on a background task and filters it, while
 * DropdownModelBase shows history plus project-level entries as filterable drop-downs whose
 * CommitEntry feeds back into the model. Choosing a project rebuilds history and environments
 * through ApplyProjectSettings, and the model writes them back when the project raises a context
 * event.
 */
using GardaTec.Search;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Terminal;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZalmeZa.Parsing;
using ZalmeZa.Parsing.BuildLog;

namespace GardaTec.Terminal
{
    public partial class SmartTerminalToolWindow : UserControl
    {
        /// <summary>
        /// The backend subscription keeps EnableCommandEditor in step with IsRunningCommand for the
        /// control's lifetime. The presenter is given the backend and analyzer that ModelImpl
        /// created before constructing this control, so ModelImpl must create them first.
        /// </summary>
        public SmartTerminalToolWindow(ModelImpl model)
        {
            Model = model;
            Model.TerminalBackend.PropertyChanged += TerminalBackend_PropertyChanged;
            InitializeComponent();
            txtTerminal.Backend = Model.TerminalBackend;
            txtTerminal.Analyzer = Model.CommandAnalyzer;

            // Preview handlers are attached to each focusable area so keys are seen before the
            // child controls act on them; each handler decides for itself whether to mark the
            // event handled.
            ElementHelper.SubscribePreviewKeyDown(txtCommandLine, CommandLineEditor_PreviewKeyDown);
            ElementHelper.SubscribePreviewKeyDown(txtTerminal, TerminalPresenter_PreviewKeyDown);
            ElementHelper.SubscribePreviewKeyDown(txtContentsFilter, ContentsFilter_PreviewKeyDown);
            ElementHelper.SubscribePreviewKeyDown(lstDirectoryItems, DirectoryContents_PreviewKeyDown);
            // Enables the OpenInEditor menu entry only when the selected directory entry is a
            // file. The item is found by its automation id, and any exception while doing so is
            // discarded so the menu still opens.
            lstDirectoryItems.ContextMenuOpening += delegate
            {
                try
                {
                    if (lstDirectoryItems.ContextMenu is ContextMenu menu)
                        foreach (var item in menu.Items.OfType<MenuItem>())
                        {
                            if (AutomationProperties.GetAutomationId(item) == "OpenInEditor")
                                ElementHelper.SetEnabled(item, Model.DirectoryContents.SelectedItem?.Kind == SmartTerminalSuggestionKind.File);
                        }
                }
                catch
                {
                }
            };
            // On every visibility change the previous keyboard shortcut session is disposed, and a
            // new one is begun for this control when it becomes visible. The flag is then passed
            // to the model, where becoming visible also runs a project list refresh that was
            // skipped while hidden.
            PortableSimpleControl.MonitorVisibility(this,
              delegate (bool isVisible)
            {
                ActionDisposable.Dispose(ref _KeyboardShortcutSink);
                if (isVisible)
                    _KeyboardShortcutSink = Model.SystematicNode?.KeyboardShortcuts?.BeginKeyboardShortcutSession(this);
                model.IsVisible = isVisible;
            });
        }

        public ModelImpl Model { get; }

        /// <summary>
        /// Completion is handled here; every other special command from the editor goes to
        /// ModelImpl.ProcessCommand. Exceptions are reported to the host instead of propagating
        /// into the editor.
        /// </summary>
        void CommandLineEditor_RunCommand(object obj, CommandLineEditor.SpecialCommandEventArgs e)
        {
            try
            {
                if (e.Command == CommandLineEditor.CommandLineEditorCommand.CompleteCommand)
                    Model.ShowCompletionPopup(false);
                else
                    Model.ProcessCommand(e);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Recognises an Alt chord whose key is not Alt itself, and only while the directory panel
        /// is effectively visible. The pressed key is returned in pc for the filter update.
        /// </summary>
        bool IsAltFilterKey(KeyEventArgs e, out PortableKeyCode pc)
        {
            pc = PortableKeyCode.None;
            if (!Model.DirectoryContents.IsEffectivelyVisible)
                return false;
            var input = KeyboardMapper.ToKeyCombination(e);
            if ((input.Modifiers & PortableKeyModifiers.Alt) != 0 &&
                input.Key != PortableKeyCode.LeftAlt && input.Key != PortableKeyCode.RightAlt)
            {
                pc = input.Key;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lets Alt chords type into the directory filter from any focused area: the filter is
        /// shown and focused, and the key is applied at the filter's caret. Returns true whenever
        /// the chord was an Alt filter key, even when UpdateFilterFromAltKeyPress did not consume
        /// it (Alt+Backspace, for example), so callers stop their own processing.
        /// </summary>
        bool ProcessAltFilterKey(KeyEventArgs e, bool selectItem = true)
        {
            if (IsAltFilterKey(e, out var pc))
            {
                Model.DirectoryContents.ShowFilter = true;
                txtContentsFilter.Focus();
                e.Handled = Model.DirectoryContents.UpdateFilterFromAltKeyPress(txtContentsFilter, pc);
                return true;
            }

            return false;
        }

        /// <summary>
        /// While the command editor is enabled, keys pressed with the terminal output focused are
        /// moved to the command line: focus shifts there and the key is replayed as a synthesized
        /// chord.
        /// </summary>
        void TerminalPresenter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Model.EnableCommandEditor)
            {
                txtCommandLine.FocusOnTextArea();
                e.Handled = txtCommandLine.ProcessSynthesizedEvent(KeyboardMapper.ToKeyCombination(e));
            }
        }

        /// <summary>
        /// The order of checks matters. Escape returns focus to the command line, and Backspace
        /// goes to the parent directory without marking the key handled. Registered shortcuts come
        /// next, then Alt filter keys, and finally arrows, Home, End and Return through
        /// ProcessNavigationKey.
        /// </summary>
        void DirectoryContents_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    txtCommandLine.FocusOnTextArea();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Back)
                {
                    Model.NavigateDirectory(ModelImpl.NavigationCommand.Up);
                    return;
                }

                if (_KeyboardShortcutSink?.Match(KeyboardMapper.ToKeyCombination(e).ToKeyChord()) ?? false)
                {
                    e.Handled = true;
                    return;
                }

                if (ProcessAltFilterKey(e))
                    return;

                Model.ProcessNavigationKey(e, true);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Works as an ordered cascade: Alt filter keys first, then Ctrl+C or Ctrl+Insert copying
        /// the terminal selection, then global shortcuts, then Escape and Ctrl+C handling, and last
        /// the redirect to the terminal while a command is running.
        /// </summary>
        void CommandLineEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ProcessAltFilterKey(e))
                return;
            var portableKeyPress = KeyboardMapper.ToKeyCombination(e).ToKeyChord();
            // Ctrl+C or Ctrl+Insert copies from the terminal output instead, but only when the
            // command line has no selection and the terminal has one; otherwise the key goes on
            // down the cascade.
            if (portableKeyPress.Modifiers == PortableKeyModifiers.Control)
                if (portableKeyPress.Key == PortableKeyCode.C || portableKeyPress.Key == PortableKeyCode.Insert)
                    if (!Model.CommandLineDocument.Caret.Selection.IsValid)
                        if (txtTerminal.Document?.Caret.Selection.IsValid == true)
                        {
                            txtTerminal.CopyToClipboard(false);
                            e.Handled = true;
                            return;
                        }

            if (_KeyboardShortcutSink?.Match(portableKeyPress) ?? false)
            {
                e.Handled = true;
                return;
            }

            // Each Escape undoes one thing, in priority order: an active search is cancelled
            // first, then a non-empty command line is cleared unless a completion is showing, then
            // a showing completion is dismissed. Example: with search text set and a typed
            // command, the first Escape cancels the search and the second clears the command.
            if (portableKeyPress.Key == PortableKeyCode.Escape)
            {
                if (!string.IsNullOrEmpty(Model.TerminalBackend.SearchString))
                {
                    CancelSearch();
                    e.Handled = true;
                }
                else if (Model.CommandLineDocument.Document.GetEntry(0).Length > 0 && !Model.IsCompletionActive)
                {
                    Model.ReplaceCommandLine("");
                    e.Handled = true;
                }
                else if (Model.IsCompletionActive)
                {
                    Model.CancelCompletion();
                    e.Handled = true;
                }
            }

            // A Ctrl+C that copied nothing clears the command line. e.Handled is not set here, so
            // the key still reaches the editor.
            if (portableKeyPress.Key == PortableKeyCode.C && portableKeyPress.Modifiers == PortableKeyModifiers.Control)
                Model.ReplaceCommandLine("");

            // While a command is running the command line is disabled: focus moves to the terminal
            // and every key that reaches this point is swallowed.
            if (!Model.EnableCommandEditor)
            {
                txtTerminal.FocusOnTextArea();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Global shortcuts are checked first. Escape then clears the filter text, hides the filter
        /// box and returns focus to the list.
        /// </summary>
        void ContentsFilter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_KeyboardShortcutSink?.Match(KeyboardMapper.ToKeyCombination(e).ToKeyChord()) ?? false)
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                if (!string.IsNullOrEmpty(Model.DirectoryContents.Filter))
                    Model.DirectoryContents.Filter = null;
                Model.DirectoryContents.ShowFilter = false;
                lstDirectoryItems.Focus();
                e.Handled = true;
                return;
            }

            // Arrow keys in the filter box move the list selection without leaving the box.
            // updateSelection is false here, so Home and End keep moving the text caret. Focus
            // goes back to the list only if the filter box was hidden, for example when Return
            // enters a directory and the new listing resets ShowFilter.
            if (ProcessAltFilterKey(e, false))
                return;

            if (Model.ProcessNavigationKey(e, false))
            {
                if (!Model.DirectoryContents.ShowFilter)
                    lstDirectoryItems.Focus();
                return;
            }
        }

        /// <summary>
        /// Disables the command editor for as long as the backend reports a running command. The
        /// EnableCommandEditor setter also hides the directory panel and moves focus.
        /// </summary>
        void TerminalBackend_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CommandHost.IsRunningCommand))
                Model.EnableCommandEditor = !Model.TerminalBackend.IsRunningCommand;
        }

        /// <summary>
        /// The button handlers below delegate to ModelImpl and report exceptions to the host
        /// instead of letting them escape the WPF event.
        /// </summary>
        void GoToNextDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.NavigateDirectory(ModelImpl.NavigationCommand.NextDirectory);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void GoUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.NavigateDirectory(ModelImpl.NavigationCommand.Up);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void GoToPreviousDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.NavigateDirectory(ModelImpl.NavigationCommand.PreviousDirectory);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Keys typed in the directory drop-down's filter box drive selection and commit through
        /// DropdownModelBase.HandleKey.
        /// </summary>
        void DirectoryFilter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                Model.DirectoryDropDown.HandleKey(e.Key);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void CommandFilter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                Model.CommandDropDown.HandleKey(e.Key);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// The drop-down filter text boxes are captured in their Loaded events rather than through
        /// generated fields.
        /// </summary>
        TextBox txtDirectoryFilter;
        TextBox txtCommandFilter;
        /// <summary>
        /// Keyboard shortcut session held while the control is visible. It is null when hidden or
        /// when the node provides no shortcut service.
        /// </summary>
        private IKeyboardShortcutSink _KeyboardShortcutSink;

        /// <summary>
        /// Loaded can fire more than once. Comparing with the stored box keeps the key handler from
        /// being attached twice to the same TextBox, while a new TextBox instance gets subscribed.
        /// </summary>
        void DirectoryFilter_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && txtDirectoryFilter != textBox)
            {
                ElementHelper.SubscribePreviewKeyDown(txtDirectoryFilter = textBox, DirectoryFilter_PreviewKeyDown);
            }
        }

        void CommandFilter_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && txtCommandFilter != textBox)
            {
                ElementHelper.SubscribePreviewKeyDown(txtCommandFilter = textBox, CommandFilter_PreviewKeyDown);
            }
        }

        /// <summary>
        /// Clicking a path segment jumps to that directory on the same target. The CurrentDirectory
        /// setter records the move in directory history.
        /// </summary>
        void CurrentDirectoryLabel_ChunkClicked(CurrentDirectoryLabel sender, ChunkClickedArgs e)
        {
            try
            {
                Model.CurrentDirectory = new DocumentPath(e.Target, Model.CurrentDirectory.TargetID, null);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void EditEnvironmentSets_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.EditEnvironmentSets();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void ClearConsole_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ClearConsole();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Dropping a document inserts its path, relative to the current directory, into the
        /// command line.
        /// </summary>
        void FocusTrackingBorder_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (DragDropHelper.GetDataOfType<DocumentTarget>(e) is DocumentTarget data)
                    Model.InsertRelativePath(data.DocumentPath);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Only DocumentTarget payloads are accepted, shown with the link effect; anything else is
        /// refused.
        /// </summary>
        void FocusTrackingBorder_DragEnter(object sender, DragEventArgs e)
        {
            if (DragDropHelper.GetDataOfType<DocumentTarget>(e) != null)
                DragDropHelper.SetEffects(e, DragDropEffects.Link);
            else
                DragDropHelper.SetEffects(e, DragDropEffects.None);
        }

        /// <summary>
        /// When the presenter asks for focus to be redirected, it goes to the command line, but
        /// only while the editor is enabled.
        /// </summary>
        void txtTerminal_RedirectFocus(object sender, EventArgs e)
        {
            try
            {
                if (Model.EnableCommandEditor)
                    txtCommandLine.FocusOnTextArea();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Double-click behaves like Return in the list: directories are entered and files are
        /// inserted into the command line.
        /// </summary>
        void DirectoryContentsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is ListBox list)
                    if (list.SelectedItem is CompletionItem item)
                        Model.ExecuteItem(item);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Keeps a single newly selected entry visible; changes that add several items at once are
        /// not scrolled.
        /// </summary>
        void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (e.AddedItems.Count == 1)
                    if (sender is ListBox list)
                        list.ScrollIntoView(e.AddedItems[0]);
            }
            catch
            {
                //Ignore exceptions here
            }
        }

        /// <summary>
        /// Exceptions from opening the file are discarded without a report.
        /// </summary>
        void OpenFileInEditor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.OpenSelectionInEditor();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Inserts the selected entry's name at the caret and returns focus to the command line;
        /// failures are discarded.
        /// </summary>
        void InsertName_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.InsertCommandLineChunk(Model.DirectoryContents.SelectedItem?.Text);
                txtCommandLine.FocusOnTextArea();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns command history to its home position and closes the drop-down.
        /// </summary>
        void ResetCommandHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.CommandHistory.GoHome();
                Model.CommandDropDown.IsBrowsing = false;
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void CopySelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtTerminal.CopyToClipboard(false);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void CopyCurrentLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtTerminal.CopyToClipboard(true);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Return runs the search. Escape clears it and returns focus to the command line, or to
        /// the terminal while a command is running.
        /// </summary>
        void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                    txtTerminal.DoSearch(false);
                else if (e.Key == Key.Escape)
                {
                    CancelSearch();
                    if (Model.EnableCommandEditor)
                        txtCommandLine.FocusOnTextArea();
                    else
                        txtTerminal.FocusOnTextArea();
                }
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Clears the search text on the backend first, then calls DoSearch with the emptied string
        /// in place.
        /// </summary>
        void CancelSearch()
        {
            Model.TerminalBackend.SearchString = null;
            txtTerminal.DoSearch(false);
        }

        void GoToDocumentFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.GoToDocumentFolder();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void PasteDocumentPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.InsertDocumentPath();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Ignored while a command is running. Otherwise it opens a dialog seeded with the command
        /// line's first line; a null result leaves the line unchanged.
        /// </summary>
        void EditCommandLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Model.EnableCommandEditor)
                    return;
                var id = new CommandLineEditorDialog.ModelImpl(Model, Model.CommandLineDocument.Document.GetEntry(0).Text);
                var text = AppHost.FindHost(this, false).ShowModel<string>(id);
                if (text != null)
                    Model.ReplaceCommandLine(text);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        void AddExeToPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddExecutableToPath();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Same as the command history reset, but for directory history and its drop-down.
        /// </summary>
        void ResetDirectoryHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.DirectoryHistory.GoHome();
                Model.DirectoryDropDown.IsBrowsing = false;
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Drop-down list over a history navigator plus optional project-level built-in entries.
        /// Turning browsing on snapshots the history into Node wrappers, and Filter narrows them by
        /// substring. Keys move the selection without committing; committing raises CommitEntry and
        /// ends browsing.
        /// </summary>
        public abstract class DropdownModelBase<T1> : NotifyingModel where T1 : IMatchable<T1>
        {
            string _Title;
            Node[] _FilteredNodes;
            string _Filter;
            Node[] _Nodes;
            Node _SelectedNode;
            bool _IsBrowsing;
            /// <summary>
            /// History source. AttachInnerModel must set it before IsBrowsing is set to true,
            /// because the browse snapshot reads it.
            /// </summary>
            HistoryState.HistoryNavigator<T1> _InnerModel;
            T1[] _BuiltInArtifacts;

            protected abstract string FormatNode(T1 node);

            public string Title
            {
                get => _Title;
                set { _Title = value; RaisePropertyChanged(nameof(Title)); }
            }

            public Node[] FilteredNodes { get => _FilteredNodes; private set { _FilteredNodes = value; RaisePropertyChanged(nameof(FilteredNodes)); } }
            /// <summary>
            /// Filters the browse snapshot by case-insensitive substring of each node's display
            /// text. A non-empty filter selects the first match by writing the field directly, so
            /// typing never commits; an empty filter keeps the current selection. Example: nodes
            /// 'C:\src' and 'D:\data' with filter 'SRC' leave only the first, which becomes
            /// selected.
            /// </summary>
            public string Filter
            {
                get => _Filter; set
                {
                    _Filter = value; RaisePropertyChanged(nameof(Filter));
                    FilteredNodes = _Nodes.Where(a => string.IsNullOrEmpty(value) || a.ToString().IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                    if (!string.IsNullOrEmpty(value))
                    {
                        _SelectedNode = FilteredNodes.FirstOrDefault();
                        RaisePropertyChanged(nameof(SelectedNode));
                    }
                }
            }

            public event Action<T1> CommitEntry;

            /// <summary>
            /// Assigning a non-null node through the property commits at once: CommitEntry fires
            /// with the wrapped entry and browsing ends. Keyboard navigation and filtering bypass
            /// this by writing the field.
            /// </summary>
            public Node SelectedNode
            {
                get => _SelectedNode;
                set
                {
                    _SelectedNode = value; RaisePropertyChanged(nameof(SelectedNode));
                    if (SelectedNode != null)
                    {
                        CommitEntry?.Invoke(SelectedNode.InnerNode);
                        IsBrowsing = false;
                    }
                }
            }

            public DropdownModelBase()
            {
            }

            /// <summary>
            /// Turning browsing on rebuilds the node list from a history snapshot and resets the
            /// filter; turning it off only raises the change.
            /// </summary>
            public bool IsBrowsing
            {
                get => _IsBrowsing;
                set
                {
                    _IsBrowsing = value;
                    if (value)
                    {
                        // Trace: history snapshot [h1, f2, h3] with f2 a favourite, and built-ins
                        // [b1, b2]. The first loop adds h3, h1, the second adds f2, and AddRange
                        // appends b2, b1. The final Reverse yields [b1, b2, f2, h1, h3]: built-ins
                        // in their own order, then favourites, then the rest.
                        var forward = _InnerModel.ToArray();
                        var nodes = new List<T1>();

                        //The array is sorted by the timestamp (reverse order, newer first)
                        //We want to show favorited items first, but keep their order (also reversed)
                        for (int i = forward.Length - 1; i >= 0; i--)
                            if (!forward[i].IsFavorite)
                                nodes.Add(forward[i]);
                        for (int i = forward.Length - 1; i >= 0; i--)
                            if (forward[i].IsFavorite)
                                nodes.Add(forward[i]);
                        // Built-ins are reversed before appending so that the final Reverse
                        // restores their given order.
                        nodes.AddRange(_BuiltInArtifacts?.Reverse() ?? new T1[0]);
                        nodes.Reverse();

                        _Nodes = nodes.ArraySelect(a => new Node(this, a));
                        Filter = null;
                    }

                    RaisePropertyChanged(nameof(IsBrowsing));
                }
            }

            /// <summary>
            /// Replaces the history and built-in entries used by the next browse; the built-ins are
            /// copied into an array once here.
            /// </summary>
            public void AttachInnerModel(HistoryState.HistoryNavigator<T1> history, IEnumerable<T1> builtInArtifacts)
            {
                _InnerModel = history;
                _BuiltInArtifacts = builtInArtifacts?.ToArray();
            }

            /// <summary>
            /// Escape clears a non-empty filter first and closes only on a second press. Return
            /// commits the selection, if any, and closes. Up and Down move the selection without
            /// committing. Other keys are ignored.
            /// </summary>
            public void HandleKey(Key key)
            {
                if (key == Key.Escape)
                {
                    if (!string.IsNullOrEmpty(Filter))
                        Filter = null;
                    else
                        IsBrowsing = false;
                    return;
                }

                if (key == Key.Return)
                {
                    if (SelectedNode != null)
                        CommitEntry?.Invoke(SelectedNode.InnerNode);
                    IsBrowsing = false;
                    return;
                }

                if (key == Key.Up)
                {
                    MoveSelection(-1);
                    return;
                }

                if (key == Key.Down)
                {
                    MoveSelection(1);
                    return;
                }
            }

            /// <summary>
            /// Moves within FilteredNodes and clamps at both ends. Example: with 3 nodes and index
            /// 2 selected, Down gives 3, which is clamped back to 2; from index 0, Up gives -1,
            /// which is clamped to 0.
            /// </summary>
            void MoveSelection(int offset)
            {
                if (FilteredNodes.IsNullOrEmpty())
                    return;
                var index = FilteredNodes?.IndexOf(a => a == SelectedNode) ?? -1;
                index += offset;
                if (index >= FilteredNodes.Length)
                    index = FilteredNodes.Length - 1;
                if (index < 0)
                    index = 0;
                _SelectedNode = FilteredNodes.TryGet(index);
                RaisePropertyChanged(nameof(SelectedNode));
            }

            /// <summary>
            /// Wraps a history entry for display. A project-level artifact counts as fixed, carries
            /// an icon, and shows its Name with the formatted entry in parentheses as Suffix; any
            /// other entry shows only the formatted text.
            /// </summary>
            public class Node : NotifyingModel
            {
                readonly DropdownModelBase<T1> _Model;
                public T1 InnerNode;

                public bool IsFixed => InnerNode is ProjectLevelSmartTerminalContext.IProjectLevelArtifact;
                public ProjectLevelSmartTerminalContext.BuildArtifactIcon Icon => (InnerNode as ProjectLevelSmartTerminalContext.IProjectLevelArtifact)?.Icon ?? ProjectLevelSmartTerminalContext.BuildArtifactIcon.None;
                public string Suffix => InnerNode is ProjectLevelSmartTerminalContext.IProjectLevelArtifact a && a.Name != null ? " (" + _Model.FormatNode(InnerNode) + ")" : null;
                /// <summary>
                /// Writes the flag on the wrapped entry and raises the change for this row.
                /// </summary>
                public bool IsFavorite { get => InnerNode.IsFavorite; set { InnerNode.IsFavorite = value; RaisePropertyChanged(nameof(IsFavorite)); } }

                public Node(DropdownModelBase<T1> model, T1 node)
                {
                    _Model = model;
                    InnerNode = node;
                }

                public override string ToString()
                {
                    if (InnerNode is ProjectLevelSmartTerminalContext.IProjectLevelArtifact a && a.Name != null)
                        return a.Name;
                    return _Model.FormatNode(InnerNode);
                }
            }
        }

        /// <summary>
        /// Directory entries display as full paths; command entries (below) display as their
        /// command line.
        /// </summary>
        public class DirectoryHistoryModel : DropdownModelBase<SmartTerminalPreferences.DirectoryHistoryEntry>
        {
            protected override string FormatNode(SmartTerminalPreferences.DirectoryHistoryEntry node)
            {
                return node.Path.FullPath;
            }
        }

        public class CommandHistoryModel : DropdownModelBase<SmartTerminalPreferences.CommandHistoryEntry>
        {
            protected override string FormatNode(SmartTerminalPreferences.CommandHistoryEntry node)
            {
                return node.CommandLine;
            }
        }

        /// <summary>
        /// Lists the current directory for the side panel. Visibility combines the user preference
        /// with a temporary hide while a command runs. When the panel is visible and nothing is
        /// fetched, UpdateOperation loads entries on a background task, and ApplyFilter builds
        /// Items and the selection from that result.
        /// </summary>
        public class DirectoryContentsModel : NotifyingModel, IDisposable
        {
            CompletionItem[] _Items;
            CompletionItem _SelectedItem;
            /// <summary>
            /// Unfiltered result of the last completed fetch for _CurrentDirectory; null means a
            /// fetch is needed.
            /// </summary>
            CompletionItem[] _FetchedItems;
            DocumentPath _CurrentDirectory;
            /// <summary>
            /// Directory shown before the last UpdateDirectory; used to preselect the child entry
            /// after moving up.
            /// </summary>
            DocumentPath _PreviousDirectory;

            public CompletionItem[] Items { get => _Items; private set { _Items = value; RaisePropertyChanged(nameof(Items)); } }
            public CompletionItem SelectedItem
            {
                get => _SelectedItem;
                set { _SelectedItem = value; RaisePropertyChanged(nameof(SelectedItem)); }
            }
            readonly IWorkspace2 _Target;
            readonly IVersionedItem _GuiService;
            
            readonly IPool<GlobalSmartTerminalPreferences> _Preferences;
            public DirectoryContentsModel(IWorkspace2 target, IVersionedItem guiService)
            {
                _Target = target;
                _GuiService = guiService;
                _Preferences = target.Preferences;
            }

            /// <summary>
            /// Indicates whether to show the panel at all (per the user preference)
            /// </summary>
            public bool ShowNormally
            {
                // Reads the cached preferences, so it is false when no cached result exists. The
                // setter acquires the preferences for writing and re-evaluates visibility, which
                // may start a fetch.
                get => _Preferences.CachedResult?.ShowDirectoryContentsPanel == true;
                set
                {
                    _Preferences.Acquire().ShowDirectoryContentsPanel = value;
                    RaisePropertyChanged(nameof(ShowNormally));
                    UpdateOperation();
                    ApplyVisibility();
                }
            }

            /// <summary>
            /// Allows reversibly hiding the panel (e.g. while a command is running)
            /// </summary>
            public bool IsTemporarilyHidden
            {
                get => _IsTemporarilyHidden;
                set
                {
                    // Clearing the fetched items means the panel lists the directory afresh when
                    // it reappears, instead of showing the result from before the command ran.
                    _IsTemporarilyHidden = value;
                    RaisePropertyChanged(nameof(IsTemporarilyHidden));
                    _FetchedItems = null;
                    ApplyVisibility();
                }
            }

            /// <summary>
            /// Raises both derived properties, then tries to start a fetch, which only happens if
            /// the panel is now visible.
            /// </summary>
            private void ApplyVisibility()
            {
                RaisePropertyChanged(nameof(EffectiveColumnSize));
                RaisePropertyChanged(nameof(IsEffectivelyVisible));
                UpdateOperation();
            }

            bool _ShowFilter;
            bool _IsTemporarilyHidden;
            string _Filter;
            string _ErrorText;

            public bool ShowFilter
            {
                get => _ShowFilter;
                set
                {
                    if (value == _ShowFilter)
                        return;
                    _ShowFilter = value;
                    RaisePropertyChanged(nameof(ShowFilter));
                }
            }

            public string Filter
            {
                get => _Filter;
                set
                {
                    // Each change re-filters the already fetched items; no new fetch is made.
                    _Filter = value;
                    RaisePropertyChanged(nameof(Filter));
                    ApplyFilter();
                }
            }

            public bool IsEffectivelyVisible => ShowNormally && !IsTemporarilyHidden;

            public GridLength EffectiveColumnSize
            {
                // Zero width when hidden; otherwise the saved width, or 300 pixels when none is
                // cached. The setter stores only pixel widths, and only while the panel is
                // visible, so the zero width applied while hidden is never saved.
                get => IsEffectivelyVisible ? new GridLength(_Preferences.CachedResult?.DirectoryContentsPanelSize ?? 300) : new GridLength(0);
                set
                {
                    if (IsEffectivelyVisible && value.GridUnitType == GridUnitType.Pixel)
                        _Preferences.Acquire().DirectoryContentsPanelSize = (int)value.Value;

                    RaisePropertyChanged(nameof(EffectiveColumnSize));
                }
            }

            /// <summary>
            /// Cancels any listing in progress and clears the cache before asking for a new one.
            /// Without the cancel, UpdateOperation would see a running task and skip the new
            /// directory.
            /// </summary>
            public void UpdateDirectory(DocumentPath path)
            {
                _PreviousDirectory = _CurrentDirectory;
                _CurrentDirectory = path;
                _FetchedItems = null;
                _UpdateTask?.Cancel();
                _UpdateTask = null;
                UpdateOperation();
            }

            public string ErrorText
            {
                get => _ErrorText;
                private set
                {
                    _ErrorText = value;
                    RaisePropertyChanged(nameof(ErrorText));
                }
            }

            IRunningTask _UpdateTask;
            private void UpdateOperation()
            {
                // Starts a listing only when the panel is visible, the workspace can look up the
                // directory, nothing is cached, no task is running and the directory is valid.
                var lookup = _Target.Lookup(_CurrentDirectory);
                if (IsEffectivelyVisible && lookup != null)
                    if (_FetchedItems == null)
                        if (_UpdateTask?.IsRunning != true)
                        {
                            var requestedDir = _CurrentDirectory;
                            if (!requestedDir.IsValid)
                                return;

                            _UpdateTask?.Cancel();

                            // A new listing discards the filter text and hides the filter box.
                            Filter = null;
                            ShowFilter = false;

                            // When the new directory is the parent of the previous one, the
                            // previous folder's name is preselected. Example: moving from
                            // /home/u/src to /home/u selects 'src'. Path errors just leave no
                            // preselection.
                            var newSel = (string)null;
                            try
                            {
                                if (PathHelper.GetParentPath(_PreviousDirectory.FullPath) == _CurrentDirectory.FullPath)
                                    newSel = PathHelper.GetFileName(_PreviousDirectory.FullPath);
                            }
                            catch
                            {
                            }

                            ErrorText = null;
                            // requestedDir and lookup are captured locals, so a later directory
                            // change does not alter what this task lists.
                            _UpdateTask = _GuiService.Kind.RunBackgroundTask(a => 
                            {
                                try
                                {
                                    // Directories come first, then everything else, each group
                                    // sorted by name ignoring case.
                                    var items = lookup.GetItems(new CommandSnapshot { Source = a, Directory = requestedDir, Flags = ItemOptions.FilesAndDirectories })
                                        .OrderBy(c => c.Kind != SmartTerminalSuggestionKind.Directory ? 1 : 0)
                                        .ThenBy(e => e.Text, StringComparer.OrdinalIgnoreCase).ToArray();
                                    try
                                    {
                                        // A '..' entry is prepended unless Path.GetDirectoryName
                                        // finds no parent, as for a root such as 'C:\' or '/'.
                                        // Entering it goes through ExecuteItem like any other
                                        // directory.
                                        if (!string.IsNullOrEmpty(Path.GetDirectoryName(requestedDir.FullPath)))
                                            items = items.PrependSlow(new CompletionItem("..", SmartTerminalSuggestionKind.Directory, null)).ToArray();  //Add parent directory entry
                                    }
                                    catch
                                    {
                                    }

                                    // Results are applied on the GUI dispatcher and discarded if
                                    // the directory changed in the meantime; otherwise they become
                                    // the cache and are filtered with the preselection.
                                    _GuiService.Kind.Dispatch(() =>
                                    {
                                        if (requestedDir == _CurrentDirectory)
                                        {
                                            _FetchedItems = items;
                                            ApplyFilter(newSel);
                                        }
                                    }, Phase.None);
                                }
                                catch (Exception ex)
                                {
                                    // A failure is shown as ErrorText only if its directory is
                                    // still the current one.
                                    if (requestedDir == _CurrentDirectory)
                                        ErrorText = ex.Message;
                                }
                            }, null);
                        }
            }

            /// <summary>
            /// Rebuilds Items from the cache and chooses a selection in this order: the explicit
            /// name (falling back to the first item), the previous selection if still present, the
            /// first item starting with the filter, then the first item. Example: filter 'do' over
            /// [Desktop, Documents, readme.doc] keeps Documents and readme.doc and selects
            /// Documents as the prefix match.
            /// </summary>
            private void ApplyFilter(string explicitSelection = null)
            {
                var oldSel = _SelectedItem;

                SelectedItem = null;
                var filter = _Filter;
                if (string.IsNullOrEmpty(filter))
                    Items = _FetchedItems;
                else
                    Items = _FetchedItems?.Where(a => a.Text.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1).ToArray();

                if (explicitSelection is string text)
                    SelectedItem = Items?.FirstOrDefault(o => o.Text == text) ?? Items?.FirstOrDefault();
                else if (Items?.Contains(oldSel) == true)
                    SelectedItem = oldSel;
                else
                    SelectedItem = ComputePrefixMatch(filter) ?? Items?.FirstOrDefault();
            }

            /// <summary>
            /// Returns null for an empty filter, so the caller falls back to the first item.
            /// </summary>
            private CompletionItem ComputePrefixMatch(string filter)
            {
                if (string.IsNullOrEmpty(filter))
                    return null;
                return Items?.FirstOrDefault(a => a.Text.StartsWith(filter, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Cancels a listing that is still running when the model is torn down.
            /// </summary>
            public void Dispose()
            {
                _UpdateTask?.Cancel();
            }

            /// <summary>
            /// Maps letter, period and minus keys to the character they add to the filter. Letters
            /// are lower-cased by their offset from A, so A+2 gives 'c'; this relies on A..Z being
            /// consecutive in PortableKeyCode. Other keys return '\0', meaning not typeable.
            /// </summary>
            static char KeyToChar(PortableKeyCode key)
            {
                if (key >= PortableKeyCode.A && key <= PortableKeyCode.Z)
                    return (char)('a' + (key - PortableKeyCode.A));
                if (key == PortableKeyCode.OemPeriod)
                    return '.';
                if (key == PortableKeyCode.OemMinus)
                    return '-';
                return '\0';
            }

            /// <summary>
            /// Applies an Alt chord to the filter at the text box's caret, clamped into the current
            /// text. A typeable key inserts its character and returns true: filter 'ab', caret 1,
            /// Alt+X gives 'axb' with caret 2. Backspace removes the character before the caret
            /// ('axb', caret 2 gives 'ab', caret 1) but returns false, like every other key.
            /// </summary>
            public bool UpdateFilterFromAltKeyPress(TextBox textBox, PortableKeyCode key)
            {
                char ch = KeyToChar(key);
                if (ch != 0)
                {
                    var prefix = Filter ?? "";
                    var pos = textBox.SelectionStart;
                    if (pos > prefix.Length)
                        pos = prefix.Length;
                    if (pos < 0)
                        pos = 0;

                    Filter = prefix.Substring(0, pos) + ch.ToString() + prefix.Substring(pos);
                    textBox.SelectionStart = pos + 1;
                    return true;
                }

                if (key == PortableKeyCode.Back)
                {
                    var prefix = Filter ?? "";
                    var pos = textBox.SelectionStart;

                    if (pos > 0 && pos <= prefix.Length)
                    {
                        Filter = prefix.Remove(pos - 1, 1);
                        textBox.SelectionStart = pos - 1;
                    }
                }

                return false;
            }

            /// <summary>
            /// Position of the selection in Items; 0 when Items is null.
            /// </summary>
            private int SelectionIndex => Items?.IndexOf(a => a == _SelectedItem) ?? 0;
            /// <summary>
            /// Moves the selection with Up and Down, and with Home and End when updateSelection is
            /// set. Returns false for other keys or when Items is null, so the caller can handle
            /// the key. The index is clamped into range: End uses int.MaxValue, which becomes the
            /// last item.
            /// </summary>
            public bool ProcessDirectionKey(InputEventArgs.KeyPressEventArgs e, bool updateSelection)
            {
                int? newIndex = null;
                if (Items == null)
                    return false;

                if (e.Key == PortableKeyCode.Down)
                    newIndex = SelectionIndex + 1;
                else if (e.Key == PortableKeyCode.Up)
                    newIndex = SelectionIndex - 1;
                else if (e.Key == PortableKeyCode.Home && updateSelection)
                    newIndex = 0;
                else if (e.Key == PortableKeyCode.End && updateSelection)
                    newIndex = int.MaxValue;

                if (newIndex == null)
                    return false;
                if (newIndex >= Items.Length)
                    newIndex = Items.Length - 1;
                if (newIndex < 0)
                    newIndex = 0;

                SelectedItem = Items.TryGet(newIndex.Value);
                return true;
            }
        }

        /// <summary>
        /// Tool-window model that owns the command line document, the backend, the histories and
        /// the environments, and exposes them to the control. Projects come from the workspace; the
        /// selected one supplies local preferences and environment sets, which are written back
        /// when the project raises a context event.
        /// </summary>
        public class ModelImpl : NotifyingModel, IToolWindow, DocumentHost, IDisposable, IKeyHandlingTool
        {
            SmartTerminalToolWindow _Control;
            HistoryState _History;
            EnvironmentWrapper[] _EnvironmentSets;
            EnvironmentWrapper _SelectedEnvironmentSet;
            bool _ShowNavigationPopup;
            public DirectoryContentsModel DirectoryContents { get; }

            public EnvironmentWrapper[] EnvironmentSets { get => _EnvironmentSets; private set { _EnvironmentSets = value; RaisePropertyChanged(nameof(EnvironmentSets)); } }
            public EnvironmentWrapper SelectedEnvironmentSet
            {
                get => _SelectedEnvironmentSet;
                set
                {
                    _SelectedEnvironmentSet = value;
                    RaisePropertyChanged(nameof(SelectedEnvironmentSet));
                }
            }


            /// <summary>
            /// Buffer behind the command line editor. ReplaceCommandLine and InsertCommandLineChunk
            /// edit it, and OnDocumentEdited watches it.
            /// </summary>
            private TextBuffer _InnerDocument = new TextBuffer(null);
            public DirectoryHistoryModel DirectoryDropDown { get; } = new DirectoryHistoryModel();
            public CommandHistoryModel CommandDropDown { get; } = new CommandHistoryModel();

            /// <summary>
            /// Preference that makes edits open completion automatically (see OnDocumentEdited);
            /// reads false when preferences are missing.
            /// </summary>
            public bool EnableAggressiveCompletion
            {
                get => _Target?.Preferences?.CachedResult?.EnableAggressiveCompletion == true;
                set
                {
                    var preferences = _Target?.Preferences;
                    if (preferences != null)
                        preferences.Acquire().EnableAggressiveCompletion = value;
                    RaisePropertyChanged(nameof(EnableAggressiveCompletion));
                }
            }

            public bool ShowNavigationPopup
            {
                get => _ShowNavigationPopup;
                set
                {
                    _ShowNavigationPopup = value;
                    RaisePropertyChanged(nameof(ShowNavigationPopup));
                }
            }

            /// <summary>
            /// Fallback environment appended to every rebuilt list. It is not exported, so it is
            /// left out of saved project settings, and a set/export while it is selected switches
            /// to the custom set.
            /// </summary>
            readonly EnvironmentWrapper _DefaultEnv = new EnvironmentWrapper(new ZalmeZa.Commands.NamedEnvironment { Name = "Default env" }, false);
            /// <summary>
            /// Construction order matters. The backend, directory model and analyzer must exist
            /// before the control is built, because its constructor reads them. The buffer is given
            /// empty text the same way ReplaceCommandLine does, and only then is OnDocumentEdited
            /// subscribed. UpdateProjectList at the end loads the projects, or defers them until
            /// the window becomes visible.
            /// </summary>
            public ModelImpl(IWorkspace2 target, IDocumentManager systematicNode, IVersionedItem guiService)
            {
                _Target = target;
                _GUIService = guiService;
                target.Changed += _Target_SmartTerminalEvent;

                SystematicNode = systematicNode;
                TerminalBackend = new CommandHost(guiService.Kind);
                DirectoryContents = new DirectoryContentsModel(target, guiService);

                CommandAnalyzer = new CommandAnalyzerImpl(this);

                systematicNode.KeyboardShortcuts?.RegisterCommandTarget(systematicNode, new TerminalNavigationCommandTarget(this), DispatchMode.Default);
                systematicNode.KeyboardShortcuts?.RegisterCommandTarget(systematicNode, new OtherTerminalCommandsTarget(this), DispatchMode.Default);
                _InnerDocument.ResolveCoordinates(null, new[] { TextEdit2.ForText("", ComparisonKind.Less) });
                _InnerDocument.SnapshotSource.Subscribe(OnDocumentEdited, ErrorCode2.Internal);

                CommandLineDocument = new EditorDocument(this, _InnerDocument, false, null, null);
                _Control = new SmartTerminalToolWindow(this);

                // Committing a directory drop-down entry navigates there and records the move in
                // history.
                DirectoryDropDown.CommitEntry += delegate (SmartTerminalPreferences.DirectoryHistoryEntry dir)
                {
                    SetCurrentDirectory(dir.Path);
                };
                // Project-level named commands run at once; ordinary history entries only replace
                // the command line text for editing.
                CommandDropDown.CommitEntry += delegate (SmartTerminalPreferences.CommandHistoryEntry b)
                {
                    if ((object)b is ProjectLevelSmartTerminalContext.NamedCommand nc)
                        StartCommand(nc.ToPortableCommand());
                    else
                        ReplaceCommandLine(b.CommandLine);
                };
                UpdateProjectList();
            }

            /// <summary>
            /// Favourite state is matched by command line text alone, regardless of working
            /// directory.
            /// </summary>
            public bool IsFavoriteCommand(BatchCommand cmd)
            {
                return _History?.CommandHistory?.ToArray()?.Any(a => a.CommandLine == cmd.CommandLine && a.IsFavorite == true) == true;
            }

            /// <summary>
            /// Flags the first history entry with the same text. Nothing happens if the command is
            /// not in history.
            /// </summary>
            public void SetFavoriteCommandFlag(BatchCommand cmd, bool isFavorite)
            {
                var entry = _History?.CommandHistory?.ToArray()?.FirstOrDefault(a => a.CommandLine == cmd.CommandLine);
                if (entry != null)
                {
                    entry.IsFavorite = isFavorite;
                    MarkPreferencesDirty();
                }
            }

            private void MarkPreferencesDirty()
            {
                SelectedProject?.Open();
            }

            private void HighlightTerminalRange(LineEventArgs range)
            {
                EnsureCommandIsNotRunning();
                _Control.txtTerminal.HighlightLineRange(range);
            }

            /// <summary>
            /// Guard for actions that need the terminal idle; throws while a command is running.
            /// </summary>
            private void EnsureCommandIsNotRunning()
            {
                if (!EnableCommandEditor)
                    throw new Exception("The terminal is running another command");
            }

            /// <summary>
            /// Aggressive completion reacts only to edits from an EditRequestor2, only while no
            /// completion search is running, and only when the line is not empty.
            /// </summary>
            private void OnDocumentEdited(IEditorHost sender, OpenEventArgs e)
            {
                if (e.Document is EditRequestor2 && EnableAggressiveCompletion)
                    if (_CompletionSession?.IsSearching != true && !_InnerDocument.IsEmpty)
                        ShowCompletionPopup(true);
            }

            IProjectDocument[] _Projects;
            public IProjectDocument[] Projects { get => _Projects; set { _Projects = value; RaisePropertyChanged(nameof(Projects)); RaisePropertyChanged(nameof(HasMultipleProjects)); } }

            IProjectDocument _SelectedProject;
            /// <summary>
            /// Switching projects calls Apply(Answer.Yes) on the old one and moves the StateChanged
            /// subscription to the new one. It then rebuilds history and environments from it
            /// through ApplyProjectSettings.
            /// </summary>
            public IProjectDocument SelectedProject
            {
                get => _SelectedProject;
                set
                {
                    _SelectedProject?.Apply(Answer.Yes);
                    if (_SelectedProject != null)
                        _SelectedProject.StateChanged -= _SelectedProject_TerminalProjectEvent;
                    _SelectedProject = value;
                    if (_SelectedProject != null)
                        _SelectedProject.StateChanged += _SelectedProject_TerminalProjectEvent;
                    RaisePropertyChanged(nameof(SelectedProject)); 
                    ApplyProjectSettings();
                }
            }

            /// <summary>
            /// Events from a project other than the selected one are ignored. A context event is
            /// filled with the current histories and directory, the selected environment name and
            /// only the exportable environment sets; a plain event reloads everything from the
            /// project.
            /// </summary>
            private void _SelectedProject_TerminalProjectEvent(IProjectDocument sender, TerminalContextEventArgs e)
            {
                if (sender != _SelectedProject)
                    return;
                if (e is TerminalContextEventArgs.ContextEventArgs lp && _History != null)
                {
                    lp.Context.LocalPreferences = _History.ToPreferences(CurrentDirectory);
                    lp.Context.LocalPreferences.SelectedEnvironmentSet = SelectedEnvironmentSet?.Environment.Name;
                    lp.Context.Settings = new CommonTerminalSettings { Environments = EnvironmentSets?.Where(a => a.ShouldExport).ArraySelect(a => a.Environment) };
                }
                else if (e is TerminalContextEventArgs.PlainEventArgs)
                    ApplyProjectSettings();
            }

            public bool HasMultipleProjects => _Projects?.Length > 1;

            private void _Target_SmartTerminalEvent(object sender, TerminalEventArgs e)
            {
                if (e is TerminalEventArgs.SessionEventArgs)
                    UpdateProjectList();
            }

            string _LastMatchedSelection;
            /// <summary>
            /// Deferred while hidden and re-run from IsVisible. The selected project's name is
            /// remembered so that project is reselected after the list is replaced, falling back to
            /// the first project.
            /// </summary>
            private void UpdateProjectList()
            {
                if (!IsVisible)
                {
                    _ProjectListUpdatePending = true;
                    return;
                }

                _ProjectListUpdatePending = false;
                if (SelectedProject != null)
                    _LastMatchedSelection = SelectedProject.Name;

                Projects = _Target.Plugins;
                SelectedProject = Projects?.FirstOrDefault(a => a.Name == _LastMatchedSelection) ?? Projects?.FirstOrDefault();
            }

            /// <summary>
            /// Builds a fresh HistoryState from the project's local preferences and wires it to
            /// this model. Directory history changes move the current directory without pushing
            /// history again, and command history changes replace the command line.
            /// CurrentRequested supplies the entry to record, taken from the current state with a
            /// timestamp.
            /// </summary>
            private void ApplyProjectSettings()
            {
                var projLevel = _SelectedProject?.Context;
                _History = new HistoryState(projLevel?.LocalPreferences);
                _History.DirectoryHistory.Changed += (a, b) => SetCurrentDirectory(_History.DirectoryHistory.Current?.Path ?? default, false);

                _History.DirectoryHistory.CurrentRequested += (a, b) => b.Entry = new SmartTerminalPreferences.DirectoryHistoryEntry { Path = CurrentDirectory, Timestamp = DateTime.Now };

                // Raising Changed applies the restored current directory. If that leaves no valid
                // directory, the project path or the home directory is used.
                _History.DirectoryHistory.RaiseChanged();
                if (!CurrentDirectory.IsValid)
                    SetCurrentDirectory(_SelectedProject?.Path ?? new DocumentPath(GetHomeDirectory(), null, null));

                _History.CommandHistory.Changed += (a, b) => ReplaceCommandLine(_History.CommandHistory.Current?.CommandLine);
                _History.CommandHistory.CurrentRequested += (a, b) => b.Entry = new SmartTerminalPreferences.CommandHistoryEntry { CommandLine = _InnerDocument.Text, WorkingDirectory = CurrentDirectory, Timestamp = DateTime.Now };

                _History.CommandHistory.RaiseChanged();

                DirectoryDropDown.AttachInnerModel(_History.DirectoryHistory, projLevel?.BuiltInArtifacts?.OfType<SmartTerminalPreferences.DirectoryHistoryEntry>());
                CommandDropDown.AttachInnerModel(_History.CommandHistory, projLevel?.BuiltInArtifacts?.OfType<SmartTerminalPreferences.CommandHistoryEntry>());

                // Environment list order: project built-ins with icons (not exported) in their
                // given order, then the project's saved sets (exported), then the default set.
                // Example: built-ins [A, B] and saved [X] give [A, B, X, Default]. The custom set
                // is dropped here and is created again on the next set/export.
                var items = new List<EnvironmentWrapper>((projLevel?.Settings?.Environments ?? new ZalmeZa.Commands.NamedEnvironment[0]).Select(a => new EnvironmentWrapper(a, true)));
                _CustomEnv = null;
                int pos = 0;
                foreach (var env in projLevel?.BuiltInArtifacts?.OfType<ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon>() ?? new ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon[0])
                    items.Insert(pos++, new EnvironmentWrapper(env, false));
                items.Add(_DefaultEnv);

                EnvironmentSets = items.ToArray();
                var selectedSet = projLevel?.LocalPreferences?.SelectedEnvironmentSet;
                // Clearing first forces a change notification even when the same name resolves
                // again. The saved name picks the set; otherwise the first set is used.
                SelectedEnvironmentSet = null;
                SelectedEnvironmentSet = (EnvironmentSets.FirstOrDefault(a => a.Environment.Name == selectedSet) ?? items.FirstOrDefault() ?? EnvironmentSets.FirstOrDefault());

                RaisePropertyChanged(nameof(DirectoryHistory));
                RaisePropertyChanged(nameof(CommandHistory));
            }

            /// <summary>
            /// Pairs an environment with whether it belongs in the project's saved settings;
            /// ToString gives the name shown in the selector.
            /// </summary>
            public class EnvironmentWrapper
            {
                public readonly ZalmeZa.Commands.NamedEnvironment Environment;
                public EnvironmentWrapper(ZalmeZa.Commands.NamedEnvironment env, bool shouldExport)
                {
                    Environment = env;
                    ShouldExport = shouldExport;
                }

                public override string ToString()
                {
                    return Environment.Name;
                }

                public bool ShouldExport { get; }
            }

            public string Name => "Terminal";
            public object Icon => PortableToolWindowType.Terminal;
            public object Control => _Control;

            public IDocumentRegistry SystematicNode { get; }

            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;

            public DocumentPath CurrentDirectory
            {
                get => _CurrentDirectory;
                set
                {
                    SetCurrentDirectory(value);
                }
            }

            /// <summary>
            /// Single path for directory changes: updates bindings, optionally records history and
            /// saves, then refreshes the panel listing and the drop-down title (the last path
            /// component). History navigation passes false so that replaying an entry does not push
            /// it again.
            /// </summary>
            private void SetCurrentDirectory(DocumentPath path, bool populateHistory = true)
            {
                _CurrentDirectory = path;
                RaisePropertyChanged(nameof(CurrentDirectory));
                RaisePropertyChanged(nameof(DirectorySuffix));
                if (populateHistory)
                {
                    _History?.DirectoryHistory.PushCurrent(false);
                    MarkPreferencesDirty();
                }

                DirectoryContents.UpdateDirectory(path);
                DirectoryDropDown.Title = PathHelper.GetFileName(path.FullPath);
            }

            DocumentPath _CurrentDirectory;

            private readonly IWorkspace2 _Target;

            public string DirectorySuffix => PathPromptExtensions.PromptFor(_Target, CurrentDirectory);
            public IEditorSession CommandLineDocument { get; }

            /// <summary>
            /// Releases the project with Apply(Answer.No), stops listening to the workspace and
            /// detaches the project through the setter, then disposes the backend and any running
            /// listing.
            /// </summary>
            public void Dispose()
            {
                _SelectedProject?.Apply(Answer.No);
                _Target.Changed -= _Target_SmartTerminalEvent;
                SelectedProject = null;
                TerminalBackend.Dispose();
                DirectoryContents.Dispose();
            }

            public void OnFocusStateChanged(PriorityLevel area)
            {
            }

            public CommandHost TerminalBackend { get; }

            bool _EnableCommandEditor = true;
            /// <summary>
            /// Toggling hides or shows the directory panel, makes the terminal the auto-focus
            /// receiver while a command runs, and moves focus between command line and terminal.
            /// Focus is checked on the control that was active before the change and moved only if
            /// that control held it, so focus is not taken from elsewhere.
            /// </summary>
            public bool EnableCommandEditor
            {
                get => _EnableCommandEditor;
                set
                {
                    if (value == _EnableCommandEditor)
                        return;

                    var hasFocus = _EnableCommandEditor ? _Control.txtCommandLine.IsKeyboardFocusWithin : _Control.txtTerminal.IsKeyboardFocusWithin;
                    DirectoryContents.IsTemporarilyHidden = !value;
                    _EnableCommandEditor = value;
                    _Control.txtTerminal.IsAutoFocusReceiver = !value;
                    RaisePropertyChanged(nameof(EnableCommandEditor));
                    if (hasFocus)
                    {
                        if (value)
                            _Control.txtCommandLine.FocusOnTextArea();
                        else
                            _Control.txtTerminal.FocusOnTextArea();
                    }
                }
            }

            public INavigator DirectoryHistory => _History?.DirectoryHistory;
            public INavigator CommandHistory => _History?.CommandHistory;
            private readonly IVersionedItem _GUIService;

            private bool _IsVisible;
            private bool _ProjectListUpdatePending;

            /// <summary>
            /// Becoming visible runs any project list refresh that was skipped while hidden.
            /// </summary>
            public bool IsVisible
            {
                get => _IsVisible;
                set
                {
                    _IsVisible = value;
                    if (value && _ProjectListUpdatePending)
                        UpdateProjectList();
                }
            }

            public ICommandFactory CommandAnalyzer { get; }


            public bool IsCompletionActive => _CompletionSession?.IsSearching == true;

            /// <summary>
            /// While a completion search is active, only Run gets through. Run handles 'cd ' and
            /// set/export lines in-process and turns anything else into a process request.
            /// ClearInput empties the line, and Next or Previous step through command history.
            /// </summary>
            public void ProcessCommand(CommandLineEditor.SpecialCommandEventArgs e)
            {
                if ((_CompletionSession?.IsSearching == true) && (e.Command != CommandLineEditor.CommandLineEditorCommand.Run))
                    return;

                if (e.Command == CommandLineEditor.CommandLineEditorCommand.Run)
                {
                    _CompletionSession?.DismissPopup();

                    var cmdLine = _InnerDocument.Text;
                    if (cmdLine == "")
                        return;
                    // Only lines starting with 'cd ' take this path. Spaces and quotes are
                    // trimmed, and a leading '~' becomes the home directory: 'cd ~/src' resolves
                    // to the home directory plus '/src', which is then combined with the current
                    // directory and normalised.
                    if (cmdLine.StartsWith("cd ")) //We implement 'cd' directly instead of creating a process
                    {
                        var path = cmdLine.Substring(3).Trim(new[] { ' ', '"', '\'' });
                        if (path.StartsWith("~"))
                            path = GetHomeDirectory() + path.Substring(1);
                        var child = _Target.Normalize(CurrentDirectory.CombineWithComponent(path));

                        SetCurrentDirectory(child);
                        ReplaceCommandLine("");
                        return;
                    }

                    // set/export lines update the selected environment set instead of starting a
                    // process.
                    if (IsSetEnvCommand(cmdLine, out var entry))
                    {
                        UpdateEnvironment(entry);
                        ReplaceCommandLine("");
                        return;
                    }

                    // The request carries the current terminal size and the selected environment.
                    // The editor is disabled before the open, so no second command can start while
                    // this one is pending.
                    var size = _Control.txtTerminal.TerminalSize;
                    var request = new CommandWithEnvironment(new BatchCommand(cmdLine, CurrentDirectory, (ZalmeZa.Commands.ModifiedEnvirionment)SelectedEnvironmentSet?.Environment),
                        size);
                    EnableCommandEditor = false;

                    if (AppHost.FindHost(_Control, false) == null)
                        throw new Exception("Missing GUI service");
                    // Open runs on a background task. On failure the completer reports the error
                    // and re-enables the editor. On success it records the command in history
                    // (CurrentRequested reads the command line text at that moment), saves, and
                    // hands the stream pair to the backend, whose IsRunningCommand then keeps the
                    // editor disabled.
                    _GUIService.Kind.RunBackgroundTaskWithInvokedCompleter<IStreamPair>(_ => _Target.Open(request),
                        (task, result, ex) =>
                        {
                            if (ex != null)
                            {
                                AppHost.Report(_Control, ex);
                                EnableCommandEditor = true;
                            }
                            else
                            { 
                                _History.CommandHistory.PushCurrent(true);
                                MarkPreferencesDirty();
                                TerminalBackend.BeginCommand(result);
                            }
                        }, null);
                    return;
                }

                if (e.Command == CommandLineEditor.CommandLineEditorCommand.ClearInput)
                {
                    ReplaceCommandLine("");
                    return;
                }

                if (e.Command == CommandLineEditor.CommandLineEditorCommand.NextCommand || e.Command == CommandLineEditor.CommandLineEditorCommand.PreviousCommand)
                {
                    // Navigate(true) steps back for PreviousCommand; the history's Changed handler
                    // then puts the entry into the command line.
                    _History.CommandHistory.Navigate(e.Command == CommandLineEditor.CommandLineEditorCommand.PreviousCommand);
                    return;
                }
            }

            /// <summary>
            /// Applies a set/export to an exportable set. If the selected set is a built-in or the
            /// default, a 'Custom env' set is created once, added to the list and selected.
            /// References to the variable's old value in %NAME% or $NAME form are expanded before
            /// the old records are replaced. Example: a PATH record '/a' and the entry
            /// 'PATH=$PATH:/b' store '/a:/b'.
            /// </summary>
            private void UpdateEnvironment(ZalmeZa.Commands.ModifiedEnvirionment.Record entry)
            {
                var env = _SelectedEnvironmentSet;
                if (env?.ShouldExport != true)
                {
                    env = _CustomEnv ??= new EnvironmentWrapper(new ZalmeZa.Commands.NamedEnvironment { Name = "Custom env" }, true);
                    if (EnvironmentSets?.Contains(_CustomEnv) != true)
                        EnvironmentSets = DataExtensions.EnsureNotNull(EnvironmentSets).AppendSlow(_CustomEnv).ToArray();
                }

                var records = env.Environment.Records.Where(a => a.VariableName == entry.VariableName).ToArray();
                if (entry.Value?.Contains("$") == true || entry.Value?.Contains("%") == true)
                {

                    var decl = "%" + entry.VariableName + "%";
                    var declUnix = "$" + entry.VariableName;
                    // With several old records, iteration starts from the last one, and that
                    // record's value fills the reference, because the first replacement uses it
                    // up.
                    foreach (var old in records.Reverse())
                    {
                        entry.Value = entry.Value.Replace(decl, old.Value);
                        entry.Value = entry.Value.Replace(declUnix, old.Value);
                    }
                }

                env.Environment.Records.RemoveAll(i => i.VariableName == entry.VariableName);
                env.Environment.Records.Add(entry);
                if (SelectedEnvironmentSet != env)
                    SelectedEnvironmentSet = env;
            }

            EnvironmentWrapper _CustomEnv;

            /// <summary>
            /// Picks USERPROFILE or HOME according to the active platform mode; the result is null
            /// when the variable is unset.
            /// </summary>
            private string GetHomeDirectory()
            {
                return Environment.GetEnvironmentVariable(Comparers.ActiveMode == Comparers.Current2.Windows ? "USERPROFILE" : "HOME");
            }

            /// <summary>
            /// Recognises 'set NAME=value' in any case on Windows; elsewhere it accepts 'set ' or
            /// 'export ' case-sensitively. Everything after the first space is split at the first
            /// '=' and both sides are trimmed: 'export FOO = a=b' gives FOO and 'a=b'. A line
            /// without '=' returns false and is run as a normal command.
            /// </summary>
            public bool IsSetEnvCommand(string cmdLine, out ZalmeZa.Commands.ModifiedEnvirionment.Record entry)
            {
                entry = null;
                if (Comparers.ActiveMode == Comparers.Current2.Windows)
                {
                    if (!cmdLine.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                else if (!cmdLine.StartsWith("set ") && !cmdLine.StartsWith("export "))
                    return false;
                var sp = cmdLine.IndexOf(' ');
                cmdLine = cmdLine.Substring(sp).Trim();
                sp = cmdLine.IndexOf('=');
                if (sp < 0)
                    return false;
                entry = new ZalmeZa.Commands.ModifiedEnvirionment.Record { VariableName = cmdLine.Substring(0, sp).Trim(), Value = cmdLine.Substring(sp + 1).Trim() };
                return true;
            }

            /// <summary>
            /// PreviousDirectory and NextDirectory step through history when they can and otherwise
            /// do nothing. Up moves to the parent unless it is invalid or unchanged. Root goes to
            /// the drive root for drive-letter paths ('C:\src' becomes 'C:\') and to '/' otherwise,
            /// keeping the target.
            /// </summary>
            public void NavigateDirectory(NavigationCommand command)
            {
                switch (command)
                {
                    case NavigationCommand.PreviousDirectory:
                        if (_History.DirectoryHistory.CanGoBack)
                            _History.DirectoryHistory.Navigate(true);
                        break;
                    case NavigationCommand.NextDirectory:
                        if (_History.DirectoryHistory.CanGoForward)
                            _History.DirectoryHistory.Navigate(false);
                        break;
                    case NavigationCommand.Up:
                        var newDir = CurrentDirectory.Parent();
                        if (newDir != CurrentDirectory && newDir.IsValid)
                            SetCurrentDirectory(newDir);
                        break;
                    case NavigationCommand.Root:
                        var curr = CurrentDirectory;
                        if (curr.IsValid && curr.FullPath.Length >= 2 && curr.FullPath[1] == ':')
                            SetCurrentDirectory(new DocumentPath(curr.FullPath.Substring(0, 3), curr.TargetID, null));
                        else
                            SetCurrentDirectory(new DocumentPath("/", CurrentDirectory.TargetID, null));
                        break;
                }
            }

            /// <summary>
            /// Replaces the whole command line buffer through a single text edit; callers pass an
            /// empty string to clear it.
            /// </summary>
            public void ReplaceCommandLine(string newValue)
            {
                _InnerDocument.ResolveCoordinates(null, new[] { TextEdit2.ForText(newValue, ComparisonKind.Less) });
            }

            public void EditEnvironmentSets()
            {
                _SelectedProject?.Close();
            }

            CompletionSearch _CompletionSession;
            /// <summary>
            /// Does nothing while a search runs. Otherwise it disposes the old session and starts a
            /// new one if the workspace lookup for the current directory provides flags. Windows
            /// executable extensions are hidden unless the preferences say otherwise.
            /// </summary>
            public void ShowCompletionPopup(bool alwaysTryContinue = false)
            {
                if (_CompletionSession?.IsSearching == true)
                    return;
                ActionDisposable.Dispose(ref _CompletionSession);
                if (_Target.Lookup(CurrentDirectory) is IFlagsProvider locator)
                {
                    _CompletionSession = new CompletionSearch(_Control.txtCommandLine, locator, CommandLineDocument, 
                        _GUIService.Kind, _CurrentDirectory, SelectedEnvironmentSet?.Environment, alwaysTryContinue,
                        _Target.Preferences?.CachedResult?.HideWindowsExecutableExtensions ?? true);

                    // When the session closes with Connected, completion reopens to continue. With
                    // Ready it reopens only under aggressive completion and a non-empty line.
                    _CompletionSession.SearchClosed += delegate (DeviceState e)
                    {
                        if (e == DeviceState.Connected)
                            ShowCompletionPopup(true);
                        else if (e == DeviceState.Ready)
                            if (EnableAggressiveCompletion && !_InnerDocument.IsEmpty)
                                ShowCompletionPopup(true);
                    };
                    _CompletionSession.StartSearch();
                }
            }

            public void ClearConsole()
            {
                TerminalBackend.RequestPrompt();
            }

            /// <summary>
            /// Throws while a command runs; otherwise changes directory and records it in history.
            /// </summary>
            public void GoToFolder(DocumentPath path)
            {
                if (!EnableCommandEditor)
                    throw new Exception("The terminal is currently running a command");
                SetCurrentDirectory(path);
            }

            /// <summary>
            /// Inserts text at the caret on the first line. It is ignored while a command runs or
            /// when the caret is on another line. Names with spaces are quoted, and a space is
            /// added when the preceding character is not whitespace: line 'ls' with caret 2 and 'My
            /// File' gives 'ls "My File"'. Errors are swallowed.
            /// </summary>
            public void InsertCommandLineChunk(string name)
            {
                if (!EnableCommandEditor)
                    return;

                try
                {
                    var currentLine = _InnerDocument.GetNames(false).FirstOrDefault();
                    var sel = CommandLineDocument.Caret.Coordinates;
                    if (currentLine == null || sel.Line != 0)
                        return;

                    if (name.Contains(" "))
                        name = "\"" + name + "\"";

                    if (sel.CharOffset > 0 && !char.IsWhiteSpace(currentLine[sel.CharOffset - 1]))
                        name = " " + name;

                    _InnerDocument.ResolveCoordinates(null, new[] { new TextEdit2(TextRange2.FromPosition(sel), name, ComparisonKind.Less) });
                }
                catch
                {
                    //Just ignore errors
                }
            }

            /// <summary>
            /// Uses a path relative to the current directory, or the target path itself when the
            /// two are unrelated; an empty result inserts nothing.
            /// </summary>
            public void InsertRelativePath(DocumentPath newPath)
            {
                var path = PathUtility.GetRelativePath(CurrentDirectory.FullPath, newPath.FullPath, PathUtility.RelativePathOptions.ReturnTargetIfUnrelated, Permissions.ReadWrite);
                if (!string.IsNullOrEmpty(path))
                    InsertCommandLineChunk(path);
            }

            /// <summary>
            /// Directories, including '..', are entered after the combined path is normalised;
            /// files are inserted into the command line; other kinds do nothing.
            /// </summary>
            public void ExecuteItem(CompletionItem item)
            {
                if (item == null)
                    return;

                if (item.Kind == SmartTerminalSuggestionKind.Directory)
                {
                    var dir = CurrentDirectory.CombineWithComponent(item.Text);
                    dir = _Target.Normalize(dir);
                    SetCurrentDirectory(dir);
                }
                else if (item.Kind == SmartTerminalSuggestionKind.File)
                    InsertCommandLineChunk(item.Text);
            }

            /// <summary>
            /// Direction keys go to the directory panel first, and Return executes the selected
            /// entry. Returns whether the key was consumed, and marks it handled when it was.
            /// </summary>
            public bool ProcessNavigationKey(KeyEventArgs e, bool updateSelection)
            {
                var pk = KeyboardMapper.ToKeyCombination(e);
                if (DirectoryContents.ProcessDirectionKey(pk, updateSelection))
                {
                    e.Handled = true;
                    return true;
                }

                if (pk.Key == PortableKeyCode.Return)
                {
                    ExecuteItem(DirectoryContents.SelectedItem);
                    e.Handled = true;
                    return true;
                }

                return false;
            }

            const string SavedEnvName = "Saved env";
            /// <summary>
            /// Runs a command from outside the window. It loads projects and history if needed,
            /// sets the directory and line, and selects an environment whose multi-line text equals
            /// the command's. If none matches, a single 'Saved env' set replaces any earlier one
            /// and is selected. The command then runs as if Run had been pressed.
            /// </summary>
            public void StartCommand(BatchCommand cmd)
            {
                EnsureCommandIsNotRunning();
                if (_ProjectListUpdatePending || _History == null)
                    UpdateProjectList();

                SetCurrentDirectory(cmd.CurrentDirectory);
                ReplaceCommandLine(cmd.CommandLine);

                string envKey = cmd.Environment?.ToMultiLineString() ?? "";
                var env = EnvironmentSets?.FirstOrDefault(a => a?.Environment.ToMultiLineString() == envKey);
                if (env != null)
                    SelectedEnvironmentSet = env;
                else
                {
                    var sets = EnvironmentSets?.Where(a => a.Environment.Name != SavedEnvName)?.ToList() ?? new List<EnvironmentWrapper>();
                    var newEnv = new EnvironmentWrapper(
                        new ZalmeZa.Commands.NamedEnvironment
                        {
                            Name = SavedEnvName,
                            Records = cmd.Environment?.Records?.ToList() ?? new System.Collections.Generic.List<ZalmeZa.Commands.ModifiedEnvirionment.Record>(),
                            EnvironmentSetupFiles = cmd.Environment?.EnvironmentSetupFiles?.ToList()
                        },
                        true);
                    sets.Add(newEnv);
                    EnvironmentSets = sets.ToArray();
                    SelectedEnvironmentSet = newEnv;
                }
                ProcessCommand(new CommandLineEditor.SpecialCommandEventArgs(CommandLineEditor.CommandLineEditorCommand.Run));
            }

            /// <summary>
            /// Shortcut commands for directory navigation, registered in the ModelImpl constructor.
            /// </summary>
            [PropertyName("Terminal.Navigation")]
            class TerminalNavigationCommandTarget : ISystematicCommandTargetWithNewCommands
            {
                ModelImpl _Model;

                public TerminalNavigationCommandTarget(ModelImpl model)
                {
                    _Model = model;
                }

                [VisibleCommand("Go To Parent Directory", HideFromMenu = true)]
                public void GoToParentDirectory(IMessageSender e)
                {
                    _Model.NavigateDirectory(NavigationCommand.Up);
                }

                [VisibleCommand("Go To Root Directory", HideFromMenu = true)]
                public void GoToRootDirectory(IMessageSender e)
                {
                    _Model.NavigateDirectory(NavigationCommand.Root);
                }

                [VisibleCommand("Edit Selected File", HideFromMenu = true)]
                public void EditSelectedFile(IMessageSender e)
                {
                    _Model.OpenSelectionInEditor();
                }
            }

            /// <summary>
            /// Opens the selected entry, combined with the current directory, through the
            /// workspace.
            /// </summary>
            public void OpenSelectionInEditor()
            {
                var path = CurrentDirectory.CombineWithComponent(DirectoryContents.SelectedItem?.Text);
                _Target.Navigate(path, null);
            }

            [PropertyName("Terminal.Other")]
            class OtherTerminalCommandsTarget : ISystematicCommandTargetWithNewCommands, ISearchCommandTarget
            {
                ModelImpl _Model;
                public OtherTerminalCommandsTarget(ModelImpl model)
                {
                    _Model = model;
                }

                [VisibleCommand("Clear Output", HideFromMenu = true)]
                public void ClearOutput(IMessageSender e)
                {
                    _Model.ClearConsole();
                }

                [VisibleCommand("Toggle File Panel", HideFromMenu = true)]
                public void ToggleFilePanel(IMessageSender e)
                {
                    _Model.DirectoryContents.ShowNormally = !_Model.DirectoryContents.ShowNormally;
                }

                /// <summary>
                /// Find focuses the terminal search box and selects its text; Return there searches
                /// and Escape clears (see txtSearch_KeyDown).
                /// </summary>
                public void Find(IMessageSender e, bool backward)
                {
                    _Model._Control.txtSearch.Focus();
                    _Model._Control.txtSearch.SelectAll();
                }

                public void GoToNextMatch(IMessageSender e, bool backward)
                {
                    //Not supported
                }
            }

            /// <summary>
            /// Creates attachments for the terminal presenter, each bound to one command's result.
            /// </summary>
            private class CommandAnalyzerImpl : ICommandFactory
            {
                ModelImpl _Model;
                public CommandAnalyzerImpl(ModelImpl model)
                {
                    _Model = model;
                }

                public IQuickActionHost CreateCommandAttachment(IResultSource summary)
                {
                    return new Attachment(_Model, summary);
                }

                class Attachment : IQuickActionHost, EditorBase, IDocumentContext, IItemsSource2
                {
                    ModelImpl _Model;
                    IResultSource _Summary;
                    public Attachment(ModelImpl model, IResultSource summary)
                    {
                        _Model = model;
                        _Summary = summary;
                    }

                    /// <summary>
                    /// Built on each read: the two fixed actions, then favouriting if the command
                    /// is not yet a favourite, then error import if the parse found messages, then
                    /// whatever the workspace adds through Collect.
                    /// </summary>
                    public IEnumerable<INode> Items
                    {
                        get
                        {
                            var items = new List<INode>(2)
                            {
                                new ActionCommand("View Output as Text File",
                                    () =>
                                    {
                                        // Output lines are joined with '\n' and passed to the
                                        // workspace, named after the command (or '(unnamed)') plus
                                        // ' - Output'.
                                        var lines = _Summary.Evaluate().GetTexts() ?? throw new Exception("Command output not available");
                                        _Model._Target.Rename(string.Join("\n", lines), (_Summary.Result.Name ?? "(unnamed)") + " - Output");
                                    }, null)
                                    { Value = CommonActionIcons.ViewLog },
                                new ActionCommand("Copy into Command Line Editor",
                                    () => _Model.ReplaceCommandLine(_Summary.Result.CommandLine), null) { Value = CommonActionIcons.Edit },
                            };

                            if (!_Model.IsFavoriteCommand(_Summary.Result))
                                items.Add(new ActionCommand("Add to Favorite Command List",
                                        () => _Model.SetFavoriteCommandFlag(_Summary.Result, true), null) { Value = CommonActionIcons.Favorite });

                            if (_Summary.Status is ErrorSummary es && es.Messages.Count > 0)
                                items.Add(new ActionCommand("Import Errors to Error List", PublishErrors, null));

                            _Model._Target.Collect(_Summary, items);
                            return items;
                        }
                    }

                    public EditorBase QuickActions => this;

                    /// <summary>
                    /// Publishes the parsed messages as an item group named after the command.
                    /// Selecting one highlights its lines in the terminal, which throws while
                    /// another command is running.
                    /// </summary>
                    void PublishErrors()
                    {
                        if (_Summary.Status is ErrorSummary es)
                        {
                            var set = new ItemGroup(_Summary.Result.Name, ToggleState2.On, es.Messages);
                            set.Subscriptions.Subscribe(delegate (ItemGroup sender, LineEventArgs e)
                             {
                                 _Model.HighlightTerminalRange(e);
                             }, ToggleState3.On);
                            _Model._Target.Apply(set);
                        }
                    }

                    public void OnLinkClicked()
                    {
                        PublishErrors();
                    }

                    /// <summary>
                    /// Returns no job when the output has no blocks or when the workspace has no
                    /// parser for this command.
                    /// </summary>
                    public IBackgroundRunner CreateMessageExtractionJob()
                    {
                        var output = _Summary.Evaluate();
                        if (!output.HasBlocks)
                            return null;

                        var parser = _Model._Target.Parse(_Summary.Result);
                        if (parser == null)
                            return null;
                        return new ErrorCountingJob(_Model, output, parser);
                    }

                    /// <summary>
                    /// Background parse of command output. The parser reports messages through
                    /// ResultProduced into _Messages, while the spans it resolves become per-row
                    /// links; both end up in an ErrorSummary.
                    /// </summary>
                    class ErrorCountingJob : IBackgroundRunner
                    {
                        readonly ModelImpl _Model;
                        LineBlocks _Lines;
                        readonly ParserPipeline _Parser;
                        private List<RangedMessage> _Messages = new List<RangedMessage>();
                        public ErrorCountingJob(ModelImpl model, LineBlocks lines, ParserPipeline parser)
                        {
                            _Model = model;
                            _Lines = lines;
                            _Parser = parser;
                            _Parser.ResultProduced += _Messages.Add;
                        }

                        public IHelpTopic RunFromBackgroundThread(ICommandHost trace)
                        {
                            var links = new List<LineSpan>();
                            foreach (var line in _Lines.Blocks)
                            {
                                var res = _Parser.ResolveToken(line.StartIndex, line.Text, line.StartIndex + line.Lines.Length - 1, null);
                                if (res.Length > 0)
                                {
                                    var start = line.GetCoordinate(res.Start);
                                    var end = line.GetCoordinate(res.Start + res.Length);
                                    // A match spanning several rows becomes one span per row. The
                                    // first row starts at the start column, the last row ends at
                                    // the end column, and middle rows run from 0 to int.MaxValue.
                                    // Example: start (2,5) and end (3,4) give row 2 from column 5,
                                    // and row 3 covering columns 0 to 4.
                                    for (int l = start.Row; l <= end.Row; l++)
                                    {
                                        int pos1 = l == start.Row ? start.Column : 0;
                                        int pos2 = l == end.Row ? end.Column : int.MaxValue;
                                        links.Add(new LineSpan(l, pos1, pos2 - pos1, new MessageLink(_Model, res.Location)));
                                    }
                                }
                            }

                            return new ErrorSummary(_Messages, links);
                        }

                        /// <summary>
                        /// Link action that opens the resolved file at its position.
                        /// </summary>
                        class MessageLink : TerminalScreen.ILinkAction
                        {
                            readonly ModelImpl _Model;
                            readonly FileLocation2 _RelatedLocation;

                            public MessageLink(ModelImpl model, FileLocation2 relatedLocation)
                            {
                                _Model = model;
                                _RelatedLocation = relatedLocation;
                            }

                            public bool IsValid => true;

                            public void Invoke()
                            {
                                _Model._Target.Navigate(_RelatedLocation.File, _RelatedLocation.Position);
                            }
                        }
                    }

                    /// <summary>
                    /// Counts error and warning messages, ignoring other types, and builds the
                    /// summary from the non-zero counts joined by ' and '. With no errors or
                    /// warnings the summary is empty.
                    /// </summary>
                    class ErrorSummary : IHelpTopic
                    {
                        public readonly int ErrorCount;
                        public readonly int WarningCount;
                        public readonly List<RangedMessage> Messages;
                        public string Summary { get; }
                        public LineSpan[] Hyperlinks { get; }

                        public ErrorSummary(List<RangedMessage> messages, List<LineSpan> links)
                        {
                            Messages = messages;
                            Hyperlinks = links.ToArray();

                            ErrorCount = 0;
                            WarningCount = 0;
                            foreach (var msg in messages)
                                switch (msg.Message.Type)
                                {
                                    case ParsedBuildMessageType.Error:
                                        ErrorCount++;
                                        break;
                                    case ParsedBuildMessageType.Warning:
                                        WarningCount++;
                                        break;
                                }

                            List<string> data = new List<string>();
                            if (ErrorCount > 0)
                                data.Add(StringTools.FormatCountWithNoun(ErrorCount, "error", StringTools.CountFormatOptions.None));
                            if (WarningCount > 0)
                                data.Add(StringTools.FormatCountWithNoun(WarningCount, "warning", StringTools.CountFormatOptions.None));
                            Summary = string.Join(" and ", data.ToArray());
                        }
                    }
                }
            }

            public enum NavigationCommand
            {
                PreviousDirectory,
                NextDirectory,
                Up,
                Root,
            }

            /// <summary>
            /// Key hook at the shortcut level. While a command runs and the terminal has focus, the
            /// terminal gets the key first. Escape is turned into a synthetic KeyDown and sent to
            /// whichever sub-control has focus, returning whether that control handled it; other
            /// keys return false.
            /// </summary>
            public bool PreviewKeyPress(KeyChord chord)
            {
                if (_Control.txtTerminal.IsKeyboardFocusWithin && !EnableCommandEditor && _Control.txtTerminal.ProcessKeyPress(chord))
                    return true;

                if (chord.Key == PortableKeyCode.Escape)
                {
                    var evt = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromDependencyObject(_Control), 0, Key.Escape)
                    {
                        RoutedEvent = UIElement.KeyDownEvent
                    };
                    if (_Control.txtCommandLine.IsKeyboardFocusWithin)
                    {
                        _Control.CommandLineEditor_PreviewKeyDown(null, evt);
                        return evt.Handled;
                    }

                    if (_Control.txtTerminal.IsKeyboardFocusWithin)
                    {
                        _Control.TerminalPresenter_PreviewKeyDown(null, evt);
                        return evt.Handled;
                    }

                    if (_Control.txtContentsFilter.IsKeyboardFocusWithin)
                    {
                        _Control.ContentsFilter_PreviewKeyDown(null, evt);
                        return evt.Handled;
                    }

                    if (_Control.lstDirectoryItems.IsKeyboardFocusWithin)
                    {
                        _Control.DirectoryContents_PreviewKeyDown(null, evt);
                        return evt.Handled;
                    }

                    if (_Control.txtSearch.IsKeyboardFocusWithin)
                    {
                        _Control.txtSearch_KeyDown(null, evt);
                        return evt.Handled;
                    }
                }

                return false;
            }

            /// <summary>
            /// Changes to the folder of the workspace's root document; throws if none is open or a
            /// command is running.
            /// </summary>
            public void GoToDocumentFolder()
            {
                var doc = _Target.Root;
                if (!doc.IsValid)
                    throw new Exception("No document is currently open");
                var folder = doc.Parent();
                GoToFolder(folder);
            }

            /// <summary>
            /// Inserts the root document's path relative to the current directory. Throws if no
            /// document is open, if it is on another target, or if no relative path results.
            /// </summary>
            internal void InsertDocumentPath()
            {
                var doc = _Target.Root;
                if (!doc.IsValid)
                    throw new Exception("No document is currently open");
                if (CurrentDirectory.TargetID != doc.TargetID)
                    throw new Exception("The currently open document is on a different target");
                var path = PathUtility.GetRelativePath(CurrentDirectory.FullPath, doc.FullPath, PathUtility.RelativePathOptions.ReturnTargetIfUnrelated, Permissions.ReadWrite);
                if (string.IsNullOrEmpty(path))
                    throw new Exception("Failed to determine the relative path");
                InsertCommandLineChunk(path);
            }

            /// <summary>
            /// Asks the user for an executable and appends its directory to PATH through
            /// UpdateEnvironment. The %PATH%; form is used when _Target.Exists returns true, and
            /// the $PATH: form otherwise.
            /// </summary>
            public void AddExecutableToPath()
            {
                var path = _Target.Resolve(CurrentDirectory, "Select executable to add to PATH...", AppHost.FindHost(_Control, false));
                if (path.IsValid)
                {
                    var dir = path.Parent();
                    if (_Target.Exists(path))
                        UpdateEnvironment(new ZalmeZa.Commands.ModifiedEnvirionment.Record { VariableName = "PATH", Value = "%PATH%;" + dir.ToString() });
                    else
                        UpdateEnvironment(new ZalmeZa.Commands.ModifiedEnvirionment.Record { VariableName = "PATH", Value = "$PATH:" + dir.ToString() });
                }
            }

            /// <summary>
            /// Dismisses the completion popup if a session exists.
            /// </summary>
            public void CancelCompletion()
            {
                _CompletionSession?.DismissPopup();
            }
        }
    }
}
