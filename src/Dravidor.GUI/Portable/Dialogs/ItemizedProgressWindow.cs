using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Status;

//Modal window showing a running task (DialogService.RunWithProgress) in an ItemizedProgressControl: its stages, progress,
//the message to review and, on request, the log lines of the task. Closes by itself when the task ends unless the task
//left a message to review; Cancel stops the task.
public class ItemizedProgressWindow : Window
{
	private readonly IRunningTaskView _Task;

	public ItemizedProgressWindow(AppHost host, IRunningTaskView task)
	{
		_Task = task ?? throw new ArgumentNullException(nameof(task));
		var progress = task.Progress;
		Title = progress?.Title ?? host?.AppName;
		Width = 500;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.CanMinimize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;

		var grid = new Grid();
		for (int i = 0; i < 3; i++)
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		var control = new ItemizedProgressControl { Progress = progress };
		control.CancelClicked += (s, e) => CancelOrClose();
		//The log view takes the height the control asks for while the details are shown
		control.DetailLevelChanged += (s, e) => control.Height = e.ShowDetails ? e.Height : double.NaN;
		Grid.SetRow(control, 1);
		grid.Children.Add(control);

		Content = grid;
		host?.ApplyFrameless(this, grid, 0);

		_Task.Completed += Task_Completed;
		Loaded += (s, e) =>
		{
			if (HasEnded)
				Task_Completed(this, EventArgs.Empty);
		};
		Closed += (s, e) =>
		{
			_Task.Completed -= Task_Completed;
			if (control.Model.ShowDetails)
				progress?.AttachListener(null);
		};
	}

	//The task has an outcome
	private bool HasEnded => _Task.HasOutcome();

	private void Task_Completed(object sender, EventArgs e)
	{
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.BeginInvoke(new Action(() => Task_Completed(sender, e)));
			return;
		}
		//Leave the window open if the task asks the user to review its messages
		if (_Task.Progress?.ReviewMessage == null && IsLoaded)
			Close();
	}

	private void CancelOrClose()
	{
		if (!HasEnded)
			_Task.Cancel();
		Close();
	}

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		base.OnClosing(e);
		if (!HasEnded)
			_Task.Cancel();
	}
}
