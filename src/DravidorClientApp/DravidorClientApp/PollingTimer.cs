using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using Dravidor.GUI.Portable.Abstractions;

/// <summary>
///   Executes the callback routine once in a while while the target object is visible.
///   <para>You must call Dispose if target element does not have lifetime shorter than the PollingTimer object itself. Prefer call Dispose via using() operator.</para>
/// </summary>
public class PollingTimer : System.IDisposable
{
    private readonly System.Action callback;

    private System.Windows.Threading.DispatcherTimer timer;

    private bool disposed;

    /// <summary>
    ///   Gets or sets whether the underlying timer is running.
    /// </summary>
    /// <value>
    ///   <para>Type: <see cref="System.Boolean" /></para>
    /// </value>
    public bool IsTimerEnabled
    {
        get => timer.IsEnabled;

        set => timer.IsEnabled = value;
    }

    /// <summary>
    ///   Initializes a new instance of the PollingTimer class.
    /// </summary>
    /// <param name='element'>
    ///   The element whose visibility starts and stops the timer.
    ///   <para>Type: <see cref="System.Windows.FrameworkElement" /></para>
    /// </param>
    /// <param name='intervalMs'>
    ///   How often it should attempt to run the callback routine in milliseconds.
    ///   <para>Type: <see cref="System.Int32" /></para>
    /// </param>
    /// <param name='action'>
    ///   The callback routine to call.
    ///   <para>Type: <see cref="System.Action" /></para>
    /// </param>
    /// <param name='priority'>
    ///   The Timer's priority relative to other objects.
    ///   <para>Type: <see cref="System.Nullable{System.Windows.Threading.DispatcherPriority}" /></para>
    /// </param>
    public PollingTimer(FrameworkElement element, int intervalMs, System.Action action,
        System.Nullable<DispatcherPriority> priority = default)
    {
        // A null element, an interval of 0 or less, or a null action creates no timer, so the
        // callback never runs.
        if (element != null && intervalMs > 0 && action != null)
        {
            // The timer starts enabled only if the element is visible right now. After that,
            // visibility changes turn it on and off.
            timer = new DispatcherIntervalTimer(intervalMs, OnTick, element.IsVisible, priority);
            PortableSimpleControl.MonitorVisibility(element, OnVisibilityChanged);
        }

        callback = action;
    }

    private void
    OnTick(object sender, EventArgs e)
    {
        // Exceptions from the callback are swallowed so that one failing tick neither stops the
        // timer nor reaches the dispatcher.
        try
        {
            callback?.Invoke();
        }
        catch
        {
        }
    }

    /// <summary>
    ///   Creates and returns a new PollingTimer object
    /// </summary>
    /// <param name='element'>
    ///   The element whose visibility starts and stops the timer.
    ///   <para>Type: <see cref="System.Windows.FrameworkElement" /></para>
    /// </param>
    /// <param name='intervalMs'>
    ///   How often it should attempt to run the callback routine in milliseconds.
    ///   <para>Type: <see cref="System.Int32" /></para>
    /// </param>
    /// <param name='action'>
    ///   The callback routine to call.
    ///   <para>Type: <see cref="System.Action" /></para>
    /// </param>
    /// <param name='priority'>
    ///   The Timer's priority relative to other objects.
    ///   <para>Type: <see cref="System.Nullable{System.Windows.Threading.DispatcherPriority}" /></para>
    /// </param>
    public static PollingTimer
    Create(FrameworkElement element, int intervalMs, System.Action action, System.Nullable<DispatcherPriority> priority = default)
    {
        // Only a null element or an interval of exactly 0 returns null. A negative interval or a
        // null action still gives an instance with no timer.
        return element == null || intervalMs == 0 ? null : new PollingTimer(element, intervalMs, action, priority);
    }

    public void Dispose()
    {
        // The flag is set first, so a later visibility change cannot restart the timer.
        disposed = true;
        IsTimerEnabled = false;
    }

    private void
    OnVisibilityChanged(bool isVisible) => timer.IsEnabled = isVisible && !disposed;
}
