/*
 * Shows standard file dialogs and a string prompt through the app host, and runs background work
 * that gets a progress window only when it doesn't finish quickly.
 */
using System;
using Microsoft.Win32;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Dialogs.Common;
using Dravidor.GUI.Portable.Services;

public class DialogService
{
	private AppHost _Host;
	const int MaxForegroundPreloadTime = 300; //ms

	public DialogService(AppHost host)
	{
		_Host = host;
	}

	public string ShowFileDialog(FileDialogRequest request)
	{
		// Both branches return the chosen path, or null when the dialog is cancelled; any other
		// dialog type throws.
		if (request.DialogType == FileDialogType.Save)
		{
			var dlg = new SaveFileDialog()
			{
				Title = request.Title,
				Filter = request.Filter,
				InitialDirectory = request.InitialDirectory,
				DefaultExt = request.DefaultExtension,
				FileName = request.FileName
			};
			if (dlg.ShowDialog() != true)
				return null;
			return dlg.FileName;
		}
		else if (request.DialogType == FileDialogType.Open)
		{
			var dlg = new OpenFileDialog()
			{
				Title = request.Title,
				Filter = request.Filter,
				InitialDirectory = request.InitialDirectory,
				DefaultExt = request.DefaultExtension,
				FileName = request.FileName
			};
			if (dlg.ShowDialog() != true)
				return null;
			return dlg.FileName;
		}
		else
			throw new InvalidOperationException("Invalid dialog type: " + request.DialogType);
	}

	public string ShowStringInput(string prompt, string name, string predefinedValue = null, string helpLink = null, Action<string> validator = null)
	{
		var model = new StringInputDialog.ModelImpl(prompt, name, helpLink, predefinedValue, validator);
		return _Host.ShowModel<string>(model);
	}

	/// <summary>
	/// Waits up to maxForegroundMilliseconds (100 by default; zero or less skips the wait) and
	/// returns a successful result without showing a window. If the task is unfinished or failed,
	/// it shows a progress window and waits up to 300 ms more. It then returns the result, which
	/// may be a failure, or throws OperationCanceledException if there is still none.
	/// </summary>
	public Outcome<T1> RunWithProgress<T1>(StagedTask args, Func<IRecord, T1> provider, int maxForegroundMilliseconds = 100)
	{
		var task = _Host.Kind.StartAsyncTask(provider, args);
		if (maxForegroundMilliseconds > 0)
			task.TryWait(maxForegroundMilliseconds);

		//The task might have been completed in the meanwhile
		Outcome<T1>? result = task.Result();
		if (result.HasValue)
		{
			var value = result.GetValueOrDefault();
			if (value.IsSuccess)
				return value;
		}

		var wnd = new ItemizedProgressWindow(_Host, task);
		_Host.ShowWindow(wnd);
		task.TryWait(MaxForegroundPreloadTime);

		result = task.Result();
		if (!result.HasValue)
			throw new OperationCanceledException();
		return result.GetValueOrDefault();
	}
}
