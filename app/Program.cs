/*
 * Starts the WPF application. It sets up the host and its theme, and routes unhandled exceptions
 * from the dispatcher, unobserved tasks and the app domain to host.Report on the UI thread. It
 * then fills and runs the main window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

static class Program
{
	[STAThread]
	static int Main()
	{
		var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
		var host = new AppHost("Dravidor", typeof(Program).Assembly, null);
		host.Theme.AddResourcePath(typeof(AppHost).Assembly, "Controls/Basic/ControlStyles.xaml");
		DefaultFileServices.Register(app.Resources);

		app.DispatcherUnhandledException += (s, e) =>
		{
			host.Report(e.Exception);
			e.Handled = true;
		};
		TaskScheduler.UnobservedTaskException += (s, e) =>
		{
			e.SetObserved();
			// Unobserved task exceptions arrive off the UI thread, so the report is posted to the
			// dispatcher.
			app.Dispatcher.BeginInvoke(new Action(() => host.Report(e.Exception)));
		};
		AppDomain.CurrentDomain.UnhandledException += (s, e) =>
		{
			if (e.ExceptionObject is Exception ex)
				app.Dispatcher.Invoke(() => host.Report(ex));
		};

		var window = new Window { Title = host.AppName, Width = 1000, Height = 700, WindowStartupLocation = WindowStartupLocation.CenterScreen };
		MainWindow.Fill(window, host);
		host.SetMainWindow(window);
		return app.Run(window);
	}
}
