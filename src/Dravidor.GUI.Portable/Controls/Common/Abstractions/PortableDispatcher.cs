/*
 * Runs DispatchContext work on the Dispatcher of the thread that constructs it. Posted work with
 * the LowPriority flag runs at ContextIdle, and other posted work runs at normal priority.
 * Synchronous calls block through Invoke, and timers are DispatcherIntervalTimer instances.
 */
using System;
using System.Windows;
using System.Windows.Threading;

public class DispatcherScheduler : DispatchContext
{
    public readonly Dispatcher dispatcher;
    

    public DispatcherScheduler()
    {
        // CurrentDispatcher belongs to the constructing thread, so the scheduler must be created
        // on the UI thread it should target.
        dispatcher = Dispatcher.CurrentDispatcher ?? throw new Exception("Dispatcher not present");
    }

    public override bool IsSynchronous => dispatcher.CheckAccess();

    protected override void PostCore(Action work, Phase priority)
    {
        // Phase is tested as a bit flag, so any value that includes LowPriority is deferred until
        // the application is idle.
        if ((priority & Phase.LowPriority) != 0)
            dispatcher.BeginInvoke((Delegate)work, DispatcherPriority.ContextIdle);
        else dispatcher.BeginInvoke((Delegate)work);
    }

    protected override object InvokeOnContext(Func<object> work)
    {
        return dispatcher.Invoke((Delegate) work);
    }

    public override IServiceHost CreateTimer(double delay, EventHandler timeout, bool startImmediately)
    {
       return new DispatcherIntervalTimer(delay, timeout, startImmediately);
    }
}
