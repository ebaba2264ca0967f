/*
 * Asks yes/no questions through an AppHost's MessageBoxService, using the host passed in or one
 * found from the element. The confirm methods cache a found host, while Dispatcher looks it up
 * again on every call.
 */
using System.Windows;
using MeldeTia.Settings;
using Dravidor.GUI.Portable.Dialogs;

public class ConfirmationService : ConfirmationProvider
{
    private AppHost host;
    private FrameworkElement element;

    public DispatchContext Dispatcher
    {
        get
        {
            var dispatcher = host?.Kind;
            if (dispatcher == null)
            {
                var elementHost = AppHost.FindHost(element);
                if (elementHost == null)
                    return null;
                dispatcher = elementHost.Kind;
            }

            return dispatcher;
        }
    }
    public ConfirmationService(FrameworkElement element)
    {
        this.element = element;
    }

    public ConfirmationService(AppHost host)
    {
        this.host = host;
    }

    public bool? ConfirmYesNo(string text)
    {
        if (host == null)
            host = AppHost.FindHost(element);
        // Yields null when no host can be found.
        return host?.Messages?.Confirm(text, CommonMessageBoxImageType.Question);
    }

    public bool ConfirmWithMemoryFlag(ref YesNoAsk ask, string text)
    {
        if (host == null)
            host = AppHost.FindHost(element);
        var r = host?.Messages?.ConfirmWithMemory(ref ask, text);
        // A missing host gives null here, which becomes the same OperationCanceledException that a
        // cancel press raises.
        if (!r.HasValue)
            throw new System.OperationCanceledException();
        return r.GetValueOrDefault();
    }
}
