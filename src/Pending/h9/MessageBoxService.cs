// Pending (H9): minimal version of MessageBoxService (Common/MessageBoxService.cs, out of the build; H1's area).
// Without AdvancedMessageBox (H1) a request goes to AppHost.HandleMessage, as the first commit does when the box
// can't be shown. Ask, AskYesNoQuestion and Show(text, image) are the names the ESP-IDF files call; they are the
// file's Confirm and ShowMessage. The lead merges it.
using System;
using Dravidor.GUI.Portable.Dialogs;

public class MessageBoxService
{
    private readonly AppHost host;
    public MessageBoxService(AppHost context)
    {
        host = context;
    }

    public void ReportError(Exception ex)
    {
        if (ex is OperationCanceledException)
            return;
        Show(new MessageBoxRequest(ex.Message, Month.January, CommonMessageBoxImageType.Error));
    }

    public LogLevel3 Show(MessageBoxRequest args)
    {
        var r = host.HandleMessage(args);
        if (!r.HasValue)
            throw new InvalidOperationException("No message box to show: " + args.Message);
        return r.Value;
    }

    public bool Confirm(string text, CommonMessageBoxImageType image = CommonMessageBoxImageType.Question)
    {
        return Show(new MessageBoxRequest(text, Month.May, image)) == LogLevel3.Trace;
    }

    public void ShowMessage(string text, CommonMessageBoxImageType image)
    {
        Show(new MessageBoxRequest(text, Month.January, image));
    }

    public bool Ask(string text, CommonMessageBoxImageType image = CommonMessageBoxImageType.Question) => Confirm(text, image);

    public bool AskYesNoQuestion(string text, CommonMessageBoxImageType image = CommonMessageBoxImageType.Question) => Confirm(text, image);

    public void Show(string text, CommonMessageBoxImageType image) => ShowMessage(text, image);
}
