using System;
using System.Windows;
using Dravidor.GUI.Portable.Controls.Status;

//Modal window showing the stages and messages of a running task (DialogService.RunWithProgress).
//Closes by itself when the task ends, unless the task left a message to review; Cancel stops the task.
public class ItemizedProgressWindow : Window
{
	private readonly AppHost _Host;
	private readonly IRunningTaskView _Task;
	private readonly ItemizedProgressControl _Control;

	public ItemizedProgressWindow(AppHost host, IRunningTaskView task)
	{
		_Host = host;
		_Task = task ?? throw new ArgumentNullException(nameof(task));
		Title = task.Progress?.Title ?? host?.AppName;
		Width = 500;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.CanResizeWithGrip;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;

		_Control = new ItemizedProgressControl { Progress = task.Progress };
		_Control.CancelClicked += (s, e) => CancelOrClose();
		_Control.DetailLevelChanged += (s, e) =>
		{
			SizeToContent = e.ShowDetails ? SizeToContent.Manual : SizeToContent.Height;
			if (e.ShowDetails)
				Height = Math.Max(ActualHeight, e.Height);
		};
		Content = _Control;

		_Task.Completed += Task_Completed;
		Loaded += (s, e) =>
		{
			if (_Task.Cancel2())
				Task_Completed(this, EventArgs.Empty);
		};
		Closed += (s, e) => _Task.Completed -= Task_Completed;
	}

	private bool HasEnded => _Task.Cancel2();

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
