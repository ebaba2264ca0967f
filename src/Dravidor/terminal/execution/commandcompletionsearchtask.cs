/*
 * Runs one completion search for the first line of the terminal's command line. It takes the
 * argument under the caret and builds a CompletionCommitter for it. A background task asks the
 * settings provider for items from the target directory. The results then go through the task
 * queue into a popup model, which is either committed at once, dropped, or shown in the editor.
 * IsSearching stays true from the start until the popup model is disposed or the background work
 * fails. SearchClosed reports the popup's CloseReason when it has one.
 */
using System;
using System.Linq;
using MeldeTia.Tasks;
using ZalmeZa.Documents;
using GardaTec.Terminal;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using ZalmeZa.Editor.Coordinates;

public class CompletionSearch : IDisposable
{
	readonly CommandLineEditor _Editor;
	readonly IEditorSession _Terminal;
	readonly IFlagsProvider _Settings;
	readonly DispatchContext _TaskQueue;
	readonly DocumentPath _LocalWorkingDirectory;
	readonly NamedEnvironment _Environment;
	readonly bool _KeepPopupOpen;
	readonly bool _AddBuildExecutable;

	public CompletionSearch(CommandLineEditor editor, IFlagsProvider settings, IEditorSession terminal, DispatchContext taskQueue, DocumentPath localWorkingDirectory, NamedEnvironment environment, bool keepPopupOpen, bool addBuildExecutable)
	{
		_Editor = editor;
		_Settings = settings;
		_Terminal = terminal;
		_TaskQueue = taskQueue;
		_LocalWorkingDirectory = localWorkingDirectory;
		_Environment = environment;
		_KeepPopupOpen = keepPopupOpen;
		_AddBuildExecutable = addBuildExecutable;
	}

	public bool IsSearching { get; private set; }

	/// <summary>
	/// Cancels only the background task and does not dismiss a popup that is already shown.
	/// </summary>
	public void Dispose()
	{
		_SearchTask?.Cancel();
	}

	IRunningTask _SearchTask;
	CommandCompletionPopup.ModelImpl _PopupModel;

	public event Action<DeviceState> SearchClosed;

	public void StartSearch()
	{
		if (_SearchTask != null)
			throw new Exception("The search task is already running");

		var command = _Terminal.Document.GetNames(false).FirstOrDefault();
		var caretPosition = _Terminal.Caret.CaretPosition;
		if (command == null || caretPosition.Line != 0)
			return;

		var completableBounds = StringTools.TokenizeCommandLine(command, _Settings.IsVisible);
		var searchSegment = new StringTools.ArgSegment(caretPosition.CharOffset, caretPosition.CharOffset, "");	//If we are searching outside of any chunk, start a new search

		// Both ends count as inside the token. In "dir foo" with the caret at 7, the token "foo"
		// (4..7) is chosen.
		foreach (var chunk in completableBounds)
		{
			if (caretPosition.CharOffset >= chunk.StartIndex && caretPosition.CharOffset <= chunk.EndIndex)
			{
				searchSegment = chunk;
				break;
			}
		}

		StringComparison searchComparison = _Settings.IsEnabled ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		var committer = new CompletionCommitter(command, caretPosition, searchSegment, _Terminal, _Settings.IsVisible);

		// These locals are copied so the background lambda captures plain values.
		var directory = _LocalWorkingDirectory.FullPath;
		var environment = _Environment;

		IsSearching = true;

		_SearchTask = _TaskQueue.RunBackgroundTask(host =>
		{
			try
			{
				var extraFlags = ItemOptions.None;
				var triggers = ToggleMode2.Disabled;

				// Only the first token without a directory part gets Read and Write, plus Hidden
				// when _AddBuildExecutable is set.
				if (searchSegment.StartIndex == 0 && committer.directoryPrefix == null)
				{
					extraFlags |= ItemOptions.Read | ItemOptions.Write;
					if (_AddBuildExecutable)
						extraFlags |= ItemOptions.Hidden;
				}

				if (committer.directoryPrefix != null)
				{
					directory = System.IO.Path.Combine(directory, committer.Unquote(committer.directoryPrefix));
					// Trailing separators are trimmed unless that leaves an empty string or a
					// value ending in ':'. A value such as "C:\" therefore keeps its separator.
					var trimmedDirectory = directory.TrimEnd('\\', '/');
					if (trimmedDirectory != "" && !trimmedDirectory.EndsWith(":"))
						directory = trimmedDirectory;

					extraFlags = extraFlags & ~ItemOptions.Files;
				}

				// After "cd", a typed slash or backslash commits the selection through the popup's
				// Enabled trigger.
				if (completableBounds.FirstOrDefault().Text == "cd")
				{
					extraFlags |= ItemOptions.Execute;
					triggers |= ToggleMode2.Enabled;
				}

				var suggestions = _Settings.GetItems(new CommandSnapshot(new DocumentPath(directory, _LocalWorkingDirectory.TargetID), environment, host, extraFlags));

				_TaskQueue.Dispatch(() => PopulateResultsAndShowPopup(suggestions, committer, searchComparison, triggers, caretPosition), Phase.None);
			}
			catch
			{
				IsSearching = false;
			}
		}, null);
	}

	private void PopulateResultsAndShowPopup(CompletionItem[] suggestionsById, CompletionCommitter committer, StringComparison searchComparison, ToggleMode2 triggers, SourceCoordinates caretPosition)
	{
		var popupModel = new CommandCompletionPopup.ModelImpl(suggestionsById, committer, searchComparison, triggers);
		// The handler is attached before the ShouldClose check, so the early Dispose still resets
		// IsSearching and reports reason Ready.
		popupModel.Disposed += (s, e) => { IsSearching = false; if (popupModel.CloseReason != default(DeviceState)) SearchClosed?.Invoke(popupModel.CloseReason); };
		if (popupModel.ShouldClose)
		{
			popupModel.Dispose();
			return;
		}

		// With exactly one match the text is committed directly. The CloseReason stays at its
		// default, so SearchClosed is not raised.
		if (popupModel.FilteredResults?.Length == 1 && !_KeepPopupOpen)
		{
			committer.CommitCompletion(popupModel.FilteredResults[0].Text);
			popupModel.Dispose();
			return;
		}

		_PopupModel = popupModel;
		_Editor.ShowCompletionPopup(new SourceLocation3(popupModel, caretPosition));
	}

	public void DismissPopup()
	{
		_PopupModel?.DismissProgrammatically();
	}
}
