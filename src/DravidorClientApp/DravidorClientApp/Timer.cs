using System;
using System.Windows.Threading;
using System.Windows;

/// <summary>
///   Based on DispatcherTimer, executes an action at a fixed interval while the timer is enabled.
/// </summary>
public class DispatcherIntervalTimer : System.Windows.Threading.DispatcherTimer, IServiceHost
{
    /// <summary>
    ///   Initializes a new <see cref="DispatcherIntervalTimer" /> instance.
    /// </summary>
    /// <param name='intervalMs'>
    ///   The interval between executions in milliseconds.
    ///   <para>Type: <see cref="System.Double" /></para>
    /// </param>
    /// <param name='handler'>
    ///   The event or action to be executed.
    ///   <para>Type: <see cref="System.EventHandler" /></para>
    /// </param>
    /// <param name='isEnabled'>
    ///   True if the timer should be enabled, false otherwise.
    ///   <para>Type: <see cref="System.Boolean" /></para>
    /// </param>
    /// <param name='priority'>
    ///   An optional parameter that specifies the DispatcherPriority to use.
    ///   <para>Type: <see cref="System.Nullable{System.Windows.Threading.DispatcherPriority}" /></para>
    /// </param>
    public DispatcherIntervalTimer(double intervalMs, EventHandler handler, bool isEnabled,
        System.Nullable<DispatcherPriority> priority = default) : base(TimeSpan.FromMilliseconds(intervalMs),
        priority.GetValueOrDefault(DispatcherPriority.Normal), handler, Dispatcher.CurrentDispatcher) =>
        IsEnabled = isEnabled;

    /// <summary>
    /// Returns the dispatcher of whichever thread reads it, creating one for a thread that has
    /// none. This is not necessarily the UI thread.
    /// </summary>
    public static Dispatcher UiDispatcher => Dispatcher.CurrentDispatcher;

    /// <summary>
    /// These explicit implementations map the host contract onto DispatcherTimer. They are
    /// reachable only through an IServiceHost reference.
    /// </summary>
    void IServiceHost.Start() => Start();

    void IServiceHost.Stop() => Stop();
}
