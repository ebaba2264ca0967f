/*
 * Shows a completion popup for the terminal command line and filters a fixed array of completion
 * items against the word at the caret. The nested model builds its own popup control and filters
 * once as soon as it is built. It relies on a CompletionCommitter both to find the current word
 * and to write the chosen text back into the document. Keys, characters and caret moves feed into
 * the model, which moves the selection, commits or asks to close. Each close raises CloseRequested
 * with a CloseReason that tells why the popup closed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GardaTec.Terminal;
using ZalmeZa.Editor.Coordinates;
using MeldeTia.Tools;

namespace GardaTec.Terminal
{
	/// <summary>
	/// Interaction logic for CommandCompletionPopup.xaml
	/// </summary>
	public partial class CommandCompletionPopup : UserControl
	{
		public CommandCompletionPopup(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}
		public ModelImpl Model { get; }
		/// <summary>
		/// Any exception from scrolling is swallowed, so a failed scroll never blocks the model's
		/// property updates that call this.
		/// </summary>
		void ScrollSelectionIntoView()
		{
			try
			{
				var item = listBox.SelectedItem;
				if (item != null)
					listBox.ScrollIntoView(item);
			}
			catch { }
		}

		/// <summary>
		/// Errors go to AppHost.Report instead of escaping the event handler.
		/// </summary>
		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Model.CommitSelection();
			}
			catch (Exception ex)
			{
				AppHost.Report(this, ex);
			}
		}

		public class ModelImpl : NotifyingModel, ICompletionPopupModel, IDisposable
		{
			readonly CommandCompletionPopup _Popup;
			readonly CompletionItem[] _Suggestions;
			readonly CompletionCommitter _Committer;
			readonly StringComparison _Comparison;
			readonly ToggleMode2 _Triggers;
			CompletionItem[] _FilteredResults;
			CompletionItem _SelectedItem;

			/// <summary>
			/// The popup must exist before RefilterCollection runs, because the FilteredResults and
			/// SelectedItem setters call into it. If the word at the caret is already gone,
			/// RefilterCollection raises CloseRequested before any caller can subscribe, so callers
			/// check ShouldClose instead.
			/// </summary>
			internal ModelImpl(CompletionItem[] suggestions, CompletionCommitter committer, StringComparison comparison, ToggleMode2 triggers)
			{
				_Popup = new CommandCompletionPopup(this);
				_Suggestions = suggestions;
				_Committer = committer;
				_Comparison = comparison;
				_Triggers = triggers;
				RefilterCollection();
			}

			public object Control => _Popup;

			public event Action CloseRequested;

			public bool AllFilteredOut => _FilteredResults.IsNullOrEmpty();
			public CompletionItem[] FilteredResults
			{
				get { return _FilteredResults; }
				// AllFilteredOut is derived from this array, so both notifications are raised
				// here.
				private set
				{
					_FilteredResults = value;
					RaisePropertyChanged(nameof(FilteredResults));
					RaisePropertyChanged(nameof(AllFilteredOut));
					_Popup.ScrollSelectionIntoView();
				}
			}


			public CompletionItem SelectedItem
			{
				get { return _SelectedItem; }
				set
				{
					_SelectedItem = value;
					RaisePropertyChanged(nameof(SelectedItem));
					_Popup.ScrollSelectionIntoView();
				}
			}

			public event EventHandler Disposed;

			/// <summary>
			/// Only raises Disposed, and that event is how the owning search learns that the popup
			/// ended.
			/// </summary>
			public void Dispose()
			{
				Disposed?.Invoke(this, EventArgs.Empty);
			}

			/// <summary>
			/// The existing CloseReason is kept if one was already set, and Busy is used only when
			/// none was.
			/// </summary>
			public void OnCaretMoved(SourceCoordinates caretPosition)
			{
				if (_Committer.GetWordAtCaret(out var _) == null)
				{
					if (CloseReason == default(DeviceState))
						CloseReason = DeviceState.Busy;
					CloseRequested?.Invoke();
				}
			}

			public DeviceState CloseReason { get; private set; }

			/// <summary>
			/// Tab commits and returns Ignorable = true. A slash or backslash commits only when the
			/// Enabled trigger is set, and closes with Connected either way. A newline closes with
			/// Sleeping without committing. Every other character returns the default value.
			/// </summary>
			public WhitespaceInfo OnCharacterIntercepted(char ch)
			{
				if (ch == '\t')
				{
					CommitSelection();
					return new WhitespaceInfo { Ignorable = true };
				}
				else if (ch == '\\' || ch == '/')
				{
					if ((_Triggers & ToggleMode2.Enabled) != 0)
						CommitSelection();
					CloseReason = DeviceState.Connected;
					CloseRequested?.Invoke();

				}
				else if (ch == '\r' || ch == '\n')
				{
					CloseReason = DeviceState.Sleeping;
					CloseRequested?.Invoke();
				}
				return default(WhitespaceInfo);
			}


			/// <summary>
			/// None moves the selection up and Enter moves it down. With no selection, the up index
			/// is max(0, -1 - 1) = 0 and the down index is -1 + 1 = 0, so both pick the first item.
			/// The selection only changes when TryGet returns an item.
			/// </summary>
			public bool OnCompletionKeyIntercepted(KeyCode keyCode)
			{
				var sel = SelectedItem;
				switch (keyCode)
				{
					case KeyCode.None:
						var upIndex = Math.Max(0, (sel != null ? (FilteredResults?.IndexOf(x => x == sel) ?? -1) : -1) - 1);
						var upItem = FilteredResults?.TryGet(upIndex);
						if (upItem != null)
							SelectedItem = upItem;
						return true;
					case KeyCode.Enter:
						var downIndex = (sel != null ? (FilteredResults?.IndexOf(x => x == sel) ?? -1) : -1) + 1;
						var downItem = FilteredResults?.TryGet(downIndex);
						if (downItem != null)
							SelectedItem = downItem;
						return true;
				}
				return false;
			}


			/// <summary>
			/// If the committer no longer finds the word, the model marks itself closed with reason
			/// Ready and stops.
			/// </summary>
			public void RefilterCollection()
			{
				var segment = _Committer.GetWordAtCaret(out var searchTextOffset);
				if (segment == null)
				{
					ShouldClose = true;
					CloseReason = DeviceState.Ready;
					CloseRequested?.Invoke();
					return;
				}

				// Only the text before the caret is matched. With word "src/ma" and the caret
				// after "m", searchText is "src/m".
				var searchText = segment.Value.Text.Substring(0, searchTextOffset);
				// The directory part is dropped so that only the file name is matched, since the
				// suggestions list that directory's contents.
				if (_Committer.directoryPrefix != null && searchText.StartsWith(_Committer.directoryPrefix))
					searchText = searchText.Substring(_Committer.directoryPrefix.Length);

				searchText = _Committer.Unquote(searchText);

				IFilterOperation op = null;
				// The text is escaped and each '*' becomes ".*", so "a*b" becomes the unanchored
				// pattern "a.*b". If building the Regex throws, op stays null and plain substring
				// matching is used.
				if (searchText.Contains('*'))
				{
					try
					{
						var regex = new Regex(Regex.Escape(searchText).Replace(@"\*", ".*"),
								_Comparison == StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
						op = new RegexFilterOperation(regex);
					}
					catch
					{
					}
				}

				if (op == null)
					op = new TextFilterOperation(searchText, _Comparison);

				FilteredResults = _Suggestions.Where(a => op.Matches(a.Text)).ToArray();
				// An item that starts with the search text is preferred, and otherwise the first
				// match is selected. When nothing matches, SelectedItem becomes null.
				SelectedItem = FilteredResults.FirstOrDefault(a => a.Text.StartsWith(searchText, _Comparison)) ?? FilteredResults.FirstOrDefault();
			}

			public bool ShouldClose { get; private set; }

			/// <summary>
			/// When nothing is selected, nothing is written and the popup closes with its current
			/// CloseReason.
			/// </summary>
			public void CommitSelection()
			{
				if (SelectedItem != null)
				{
					_Committer.CommitCompletion(SelectedItem?.Text);
					CloseReason = DeviceState.Error;
				}
				CloseRequested?.Invoke();
			}

			public void DismissProgrammatically()
			{
				CloseReason = DeviceState.Off;
				CloseRequested?.Invoke();
			}

			public class TextFilterOperation : IFilterOperation
			{
				readonly string _SearchText;
				readonly StringComparison _Comparison;

				public TextFilterOperation(string searchText, StringComparison comparison)
				{
					_SearchText = searchText;
					_Comparison = comparison;
				}
				/// <summary>
				/// Matches the search text anywhere in the item, not only at its start.
				/// </summary>
				public bool Matches(string text) => text.IndexOf(_SearchText, _Comparison) != -1;
			}
			public class RegexFilterOperation : IFilterOperation
			{
				readonly Regex _Regex;
				public RegexFilterOperation(Regex regex)
				{
					_Regex = regex;
				}
				public bool Matches(string text) => _Regex.IsMatch(text);
			}
			public interface IFilterOperation
			{
				bool Matches(string text);
			}
		}
	}
}
