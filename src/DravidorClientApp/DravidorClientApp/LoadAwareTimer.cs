using System;
using System.Windows.Threading;
using System.Windows;

/// <summary>
///   A DispatcherTimer that will automatically control its running state (start/stop) based on
///   the Loaded and Unloaded events of the associated FrameworkElement.
/// </summary>
public class LoadAwareTimer
{
    private readonly Action callback;

    private System.Windows.Threading.DispatcherTimer timer;

    /// <summary>
    ///   Initializes a new <see cref="LoadAwareTimer" /> instance.
    /// </summary>
    /// <param name='element'>
    ///   The target element whose Loaded and Unloaded events will be monitored to enable and disable the timer.
    ///   <para>Type: <see cref="System.Windows.FrameworkElement" /></para>
    /// </param>
    /// <param name='intervalMs'>
    ///   The interval in milliseconds between executions of the action.
    ///   <para>Type: <see cref="System.Int32" /></para>
    /// </param>
    /// <param name='action'>
    ///   The action to be executed by the timer.
    ///   <para>Type: <see cref="System.Action" /></para>
    /// </param>
    public LoadAwareTimer(FrameworkElement element, int intervalMs, System.Action action)
    {
        // Invalid arguments leave timer null, so the instance never ticks; the callback is stored
        // regardless.
        if (element != null && intervalMs > 0 && action != null)
        {
            // It starts enabled if the element is already loaded, because a Loaded event raised
            // before this point was missed.
            timer = new DispatcherIntervalTimer(intervalMs, OnTick, element.IsLoaded, DispatcherPriority.Normal);
            // Both handlers re-read IsLoaded rather than assuming a state. They are never
            // detached.
            element.Loaded += (sender, e) => timer.IsEnabled = element.IsLoaded;
            element.Unloaded += (sender, e) => timer.IsEnabled = element.IsLoaded;
        }

        callback = action;
    }

    private void
    OnTick(object sender, EventArgs e)
    {
        // Callback exceptions are swallowed so one failure does not escape the dispatcher tick.
        try
        {
            callback?.Invoke();
        }
        catch
        {
        }
    }

    public static LoadAwareTimer
    Create(FrameworkElement element, int intervalMs, System.Action action)
    {
        return element == null || intervalMs == 0 ? null : new LoadAwareTimer(element, intervalMs, action);
    }
}
