// Pending (H9): minimal version of AppHost (ArchivingCore/AppHost.cs, out of the build; H1's GUI foundation): the
// message boxes, the progress runner and the dispatcher the ESP-IDF manager uses. The window handling is H1's.
// The lead merges it; the constructor with a DispatchContext is what a host without WPF (a test) needs.
using System;

public class AppHost
{
    public readonly string AppName;
    public readonly MessageBoxService Messages;
    public readonly DialogService Windows;
    private readonly DispatchContext dispatcher;
    protected static AppHost instance;

    public DispatchContext Kind
    {
        get { return dispatcher; }
    }

    protected AppHost(string title, DispatchContext dispatcher)
    {
        this.AppName = title;
        this.dispatcher = dispatcher;
        Messages = new MessageBoxService(this);
        Windows = new DialogService(this);
        instance = this;
    }

    public void Report(Exception ex)
    {
        Messages.ReportError(ex);
    }

    public virtual Nullable<LogLevel3> HandleMessage(MessageBoxRequest args)
    {
        return default(Nullable<LogLevel3>);
    }

    public void InvokeOnUi(Action a)
    {
        Kind.Dispatch(a, Phase.None);
    }
}
