/*
 * Draws a window's caption inside its content: MakeWindowFrameless sets a WindowChrome with no
 * caption height, keeping a 4-pixel resize border, and the bar shows the title beside close,
 * maximize and minimize. It finds its window only on Loaded, through Attach, so until then the
 * buttons and dragging do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shell;

//Title bar drawn inside a frameless window (AppHost.UseFrameless): title, minimize/maximize/close, drag to move
public class TopWindowBar : Border
{
	//Removes the system frame and caption of the window (keeps resizing). False if the window has no frame to remove.
	public static bool MakeWindowFrameless(Window window)
	{
		// A window with no style or with a chrome already set is left alone, so a second call
		// returns false and keeps the first chrome.
		if (window == null || window.WindowStyle == WindowStyle.None || WindowChrome.GetWindowChrome(window) != null)
			return false;
		WindowChrome.SetWindowChrome(window, new WindowChrome
		{
			CaptionHeight = 0,
			GlassFrameThickness = new Thickness(0),
			ResizeBorderThickness = new Thickness(4),
			UseAeroCaptionButtons = false,
		});
		return true;
	}

	private readonly TextBlock _Title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
	private readonly Button _Maximize;
	private Window _Window;

	public TopWindowBar()
	{
		var panel = new DockPanel { LastChildFill = true };
		var close = MakeButton("\u2715", "Close", (s, e) => _Window?.Close());
		_Maximize = MakeButton("\u25A1", "Maximize", (s, e) => ToggleMaximized());
		var minimize = MakeButton("\u2013", "Minimize", (s, e) => { if (_Window != null) _Window.WindowState = WindowState.Minimized; });
		// Each button docks right of the space that remains, so close ends at the far right, then
		// maximize, then minimize.
		foreach (var b in new[] { close, _Maximize, minimize })
		{
			DockPanel.SetDock(b, Dock.Right);
			panel.Children.Add(b);
		}
		// Added last so LastChildFill gives the title the width left over.
		panel.Children.Add(_Title);
		Child = panel;
		MinHeight = 28;
		Background = System.Windows.Media.Brushes.Transparent;
		SetResourceReference(BackgroundProperty, Dravidor.GUI.Portable.CommonThemeKeys.ThemedWindow.BorderBrushKey);
		Loaded += (s, e) => Attach(Window.GetWindow(this));
	}

	static Button MakeButton(string text, string name, RoutedEventHandler click)
	{
		// Focusable is off so a caption click leaves keyboard focus in the window content.
		var b = new Button { Content = text, Width = 40, Focusable = false, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, ToolTip = name };
		System.Windows.Automation.AutomationProperties.SetAutomationId(b, name);
		b.Click += click;
		return b;
	}

	void Attach(Window window)
	{
		if (window == null || window == _Window)
			return;
		_Window = window;
		_Title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title)) { Source = window });
		// Maximize shows only for resizable windows; for NoResize or CanMinimize it is hidden,
		// which also turns off double-click maximizing.
		_Maximize.Visibility = window.ResizeMode == ResizeMode.CanResize || window.ResizeMode == ResizeMode.CanResizeWithGrip ? Visibility.Visible : Visibility.Collapsed;
	}

	void ToggleMaximized()
	{
		if (_Window != null)
			_Window.WindowState = _Window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
	}

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		if (_Window == null)
			return;
		if (e.ClickCount == 2)
		{
			if (_Maximize.Visibility == Visibility.Visible)
				ToggleMaximized();
		}
		else
			_Window.DragMove();
		e.Handled = true;
	}
}
