using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

//Modal window showing a running task (DialogService.RunWithProgress): its stages, progress, the message to review and,
//on request, the log lines of the task. Closes by itself when the task ends unless the task left a message to review;
//Cancel stops the task.
//(ItemizedProgressControl shows the same with an editor-based log view; it needs the editor, so this window draws its own.)
public class ItemizedProgressWindow : Window, StagedTask.ILogSink
{
	private readonly AppHost _Host;
	private readonly IRunningTaskView _Task;
	private readonly TextBox _Log = new TextBox
	{
		IsReadOnly = true,
		FontFamily = new FontFamily("Consolas"),
		Height = 200,
		Margin = new Thickness(0, 5, 0, 0),
		HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		Visibility = Visibility.Collapsed,
	};

	public ItemizedProgressWindow(AppHost host, IRunningTaskView task)
	{
		_Host = host;
		_Task = task ?? throw new ArgumentNullException(nameof(task));
		var progress = task.Progress;
		DataContext = progress;
		Title = progress?.Title ?? host?.AppName;
		Width = 500;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.CanMinimize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;

		var grid = new Grid();
		for (int i = 0; i < 3; i++)
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		var panel = new StackPanel { Margin = new Thickness(10) };
		Grid.SetRow(panel, 1);
		grid.Children.Add(panel);

		panel.Children.Add(Bound(new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "Title"));
		panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "Subtitle"));

		var stages = new ItemsControl { Margin = new Thickness(0, 5, 0, 5), ItemTemplate = CreateStageTemplate() };
		stages.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ObservableStages"));
		panel.Children.Add(stages);

		var bar = new ProgressBar { Height = 16, Minimum = 0, Maximum = 1 };
		bar.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new Binding("Progress") { Mode = BindingMode.OneWay });
		bar.SetBinding(ProgressBar.IsIndeterminateProperty, new Binding("HasNoProgress") { Mode = BindingMode.OneWay });
		panel.Children.Add(bar);
		panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "ProgressSummary"));
		panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 0) }, TextBlock.TextProperty, "ReviewMessage.Text"));
		panel.Children.Add(_Log);

		var buttons = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 10, 0, 0) };
		var details = new CheckBox { Content = "Show _details", VerticalAlignment = VerticalAlignment.Center };
		details.Checked += (s, e) => ShowDetails(true);
		details.Unchecked += (s, e) => ShowDetails(false);
		buttons.Children.Add(details);
		var close = new Button { MinWidth = 75, Padding = new Thickness(8, 2, 8, 2), IsCancel = true };
		close.SetBinding(ContentControl.ContentProperty, new Binding("CloseButtonText") { TargetNullValue = "Cancel", FallbackValue = "Cancel" });
		close.Click += (s, e) => CancelOrClose();
		DockPanel.SetDock(close, Dock.Right);
		buttons.Children.Add(close);
		panel.Children.Add(buttons);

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
			if (details.IsChecked == true)
				progress?.AttachListener(null);
		};
	}

	static FrameworkElement Bound(FrameworkElement element, DependencyProperty property, string path)
	{
		element.SetBinding(property, new Binding(path) { Mode = BindingMode.OneWay });
		return element;
	}

	static DataTemplate CreateStageTemplate()
	{
		var row = new FrameworkElementFactory(typeof(StackPanel));
		row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
		var status = new FrameworkElementFactory(typeof(TextBlock));
		status.SetValue(TextBlock.WidthProperty, 90.0);
		status.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
		status.SetBinding(TextBlock.TextProperty, new Binding("Status") { Mode = BindingMode.OneWay });
		row.AppendChild(status);
		var name = new FrameworkElementFactory(typeof(TextBlock));
		name.SetBinding(TextBlock.TextProperty, new Binding("Name") { Mode = BindingMode.OneWay });
		row.AppendChild(name);
		return new DataTemplate { VisualTree = row };
	}

	void ShowDetails(bool show)
	{
		_Log.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		if (show)
			_Log.Clear();
		_Task.Progress?.AttachListener(show ? this : null);
	}

	//Log lines of the task (called on the UI thread by the task's update throttle)
	void StagedTask.ILogSink.WriteEntries(StagedTask.LogEntry[] entries)
	{
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.BeginInvoke(new Action(() => ((StagedTask.ILogSink)this).WriteEntries(entries)));
			return;
		}
		_Log.AppendText(string.Join("", entries.Select(e => e.Text + "\n")));
		_Log.ScrollToEnd();
	}

	//The task has an outcome (ObservableResultTask.Cancel2 returns whether it has one)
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
