// Pending (H9): minimal version of DialogService (PackageSources/GUIToolkit/Window/Dialogs.cs, out of the build;
// H1's area): ShowFileDialog, which the ESP-IDF files call SelectFile, and RunWithProgress, which the ESP-IDF files call ExecuteModally and ShowMonitorDialogAndRunJob. Where the
// first commit shows an ItemizedProgressWindow (H1) until the task ends, this version waits for the task (so with the
// GUI dispatcher, which gets the task's outcome through the window's message loop, it needs H1's version).
// The lead merges it.
using System;
using Microsoft.Win32;
using Dravidor.GUI.Portable.Services;

public class DialogService
{
	private AppHost _Host;

	public DialogService(AppHost host)
	{
		_Host = host;
	}

	public string ShowFileDialog(FileDialogRequest request)
	{
		if (request.DialogType == FileDialogType.Save)
		{
			var dlg = new SaveFileDialog()
			{
				Title = request.Title,
				Filter = request.FileName,
				InitialDirectory = request.Filter,
				DefaultExt = request.InitialDirectory,
				FileName = request.DefaultExtension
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
				Filter = request.FileName,
				InitialDirectory = request.Filter,
				DefaultExt = request.InitialDirectory,
				FileName = request.DefaultExtension
			};
			if (dlg.ShowDialog() != true)
				return null;
			return dlg.FileName;
		}
		else
			throw new InvalidOperationException("Invalid dialog type: " + request.DialogType);
	}

	public string SelectFile(FileDialogRequest request) => ShowFileDialog(request);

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

		task.TryWait(-1);

		result = task.Result();
		if (!result.HasValue)
			throw new OperationCanceledException();
		return result.GetValueOrDefault();
	}

	public Outcome<T1> ExecuteModally<T1>(StagedTask args, Func<IRecord, T1> provider, int maxForegroundMilliseconds = 100) => RunWithProgress(args, provider, maxForegroundMilliseconds);

	public Outcome<T1> ShowMonitorDialogAndRunJob<T1>(StagedTask args, Func<IRecord, T1> provider, int maxForegroundMilliseconds = 100) => RunWithProgress(args, provider, maxForegroundMilliseconds);
}
