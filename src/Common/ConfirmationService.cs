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
            var d = host?.Kind;
            if (d == null)
            {
                var ctx = AppHost.FindHost(element);
                if (ctx == null)
                    return null;
                d = ctx.Kind;
            }

            return d;
        }
    }
    public ConfirmationService(FrameworkElement fe)
    {
        element = fe;
    }

    public ConfirmationService(AppHost context)
    {
        host = context;
    }

    public bool? ConfirmYesNo(string text)
    {
        if (host == null)
            host = AppHost.FindHost(element);
        return host?.Messages?.Confirm(text, CommonMessageBoxImageType.Question);
    }

    public bool ConfirmWithMemoryFlag(ref YesNoAsk ask, string text)
    {
        if (host == null)
            host = AppHost.FindHost(element);
        var r = host?.Messages?.ConfirmWithMemory(ref ask, text);
        if (!r.HasValue)
            throw new System.OperationCanceledException();
        return r.GetValueOrDefault();
    }
}
