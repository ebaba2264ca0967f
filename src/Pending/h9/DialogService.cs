// Pending (H9): minimal version of DialogService (PackageSources/GUIToolkit/Window/Dialogs.cs, out of the build;
// H1's area): RunWithProgress, which the ESP-IDF files call ExecuteModally and ShowMonitorDialogAndRunJob. Where the
// first commit shows an ItemizedProgressWindow (H1) until the task ends, this version waits for the task.
// The lead merges it.
using System;

public class DialogService
{
	private AppHost _Host;

	public DialogService(AppHost host)
	{
		_Host = host;
	}

	public Outcome<T1> RunWithProgress<T1>(StagedTask args, Func<IRecord, T1> provider, int maxForegroundMilliseconds = 100)
	{
		var task = _Host.Kind.StartObservableTask(provider, args);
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
