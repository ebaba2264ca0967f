// Pending (H9): minimal version of AppHost (ArchivingCore/AppHost.cs, out of the build; H1's GUI foundation): the
// message boxes, the progress runner and the dispatcher the ESP-IDF manager uses. The window handling is H1's.
// The lead merges it; the constructor with a DispatchContext is what a host without WPF (a test) needs.
using System;
using System.Windows;
using System.Windows.Controls;

public class AppHost
{
    public readonly string AppName;
    public readonly MessageBoxService Messages;
    public readonly DialogService Windows;
    public readonly PresentationRuleResolver Views = new PresentationRuleResolver();
    public readonly PresentationRuleCache Commands = new PresentationRuleCache();
    public readonly ThemeManager Theme;
    public ThemeManager egg => Theme; // the name LineStatusBar (fc1.cs) uses
    public Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers Modifiers => KeyboardMapper.GetCurrentModifiers();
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

    // (H19) As in ArchivingCore/AppHost.cs, for BasicStatusPresenter; without a host there is nobody to report to.
    protected internal static void ReportUnhandled(Exception ex)
    {
        instance?.Report(ex);
    }

    public void Report(Exception ex)
    {
        Messages.ReportError(ex);
    }

    public virtual Nullable<LogLevel3> HandleMessage(MessageBoxRequest args)
    {
        return default(Nullable<LogLevel3>);
    }

    public static void Report(FrameworkElement origin, Exception ex)
    {
        FindHost(origin, false)?.Report(ex);
    }

    public T1 ShowModel<T1>(IDialogContentProvider<T1> host)
    {
        ModalContentWindow window = ModalContentWindow.CreateForModel(this, host, out ModalContentWindow.IResultSlot<T1> resultHolder);
        ShowWindow(window);
        return resultHolder.Result;
    }

    public void RegisterHost(Control control)
    {
        control.Resources[typeof(AppHost)] = this;
    }

    public Nullable<bool> ShowWindow(Window window)
    {
        RegisterHost(window);
        return window.ShowDialog();
    }

    public static AppHost FindHost(FrameworkElement fe, bool returnDefault = false)
    {
        var c = (fe != null ? Window.GetWindow(fe) : null)?.TryFindResource(typeof(AppHost)) as AppHost;
        if (c != null)
            return c;
        c = fe?.TryFindResource(typeof(AppHost)) as AppHost;
        if (c != null)
            return c;
        if (returnDefault)
            return instance;
        return null;
    }

    public void InvokeOnUi(Action a)
    {
        Kind.Dispatch(a, Phase.None);
    }
}
