using System;
using System.Windows;
using System.Windows.Input;

//Small helpers for WPF elements used by the portable controls
public static class ElementHelper
{
	//Calls the handler with the theme object of type T found in the element's resources (key: typeof(T)) when the element is loaded
	//and again whenever it is loaded into another tree. Dispose the result to stop.
	public static IDisposable MonitorTheme<T>(FrameworkElement element, Action<T> handler) where T : class
	{
		T last = null;
		RoutedEventHandler onLoaded = (s, e) =>
		{
			if (element.TryFindResource(typeof(T)) is T theme && theme != last)
			{
				last = theme;
				handler(theme);
			}
		};
		element.Loaded += onLoaded;
		if (element.IsLoaded)
			onLoaded(element, null);
		return new ActionDisposable(() => element.Loaded -= onLoaded);
	}

	public static void SetVisibility(UIElement element, bool visible)
	{
		element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
	}

	public static void SetEnabled(UIElement element, bool enabled)
	{
		element.IsEnabled = enabled;
	}

	public static double GetActualHeight(FrameworkElement element)
	{
		return element?.ActualHeight ?? 0;
	}

	//Handles PreviewKeyDown, also for keys that inner elements have already marked handled
	public static void AddPreviewKeyDown(UIElement element, KeyEventHandler handler)
	{
		element.AddHandler(UIElement.PreviewKeyDownEvent, handler, true);
	}

	public static void AddPreviewKeyDownHandler(UIElement element, KeyEventHandler handler) => AddPreviewKeyDown(element, handler);

	public static void SubscribePreviewKeyDown(UIElement element, KeyEventHandler handler) => AddPreviewKeyDown(element, handler);
}
