/*
 * Shows message boxes for an AppHost. Show lets Showing handlers answer first; otherwise it maps
 * the request's Month value to buttons, shows the box modally through the host, and returns the
 * pressed button's LogLevel3 value. If showing fails, the host's HandleMessage may supply the
 * answer. The confirm, report and memory helpers build on Show or AdvancedMessageBox and read the
 * pressed value back.
 */
using System;
using MeldeTia.Settings;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;

public class MessageBoxService
{
    private readonly AppHost host;
    public MessageBoxService(AppHost host)
    {
        this.host = host;
    }
    public static Exception UnwrapException(Exception ex) => StatusReport.UnwrapInvocation(ex);
    public event Action<Exception> ErrorReported;
    public void ReportError(Exception ex)
    {
        // Cancellations are never shown, and an ErrorReported handler that throws cannot stop the
        // error dialog.
        if (ex is OperationCanceledException)
            return;
        try
        {
            ErrorReported?.Invoke(ex);
        }
        catch
        {
        }

        Show(new MessageBoxRequest.ExceptionMessageRequest(ex));
    }

    public object ShowCustomMessage(string title, string text, CommonMessageBoxImageType image, params AdvancedMessageBox.ButtonDescription[] buttons)
    {
        var box = new AdvancedMessageBox(text, title, image, null, buttons);
        // Blocks until the box closes, then returns the value of the pressed button.
        host.ShowWindow(box);
        return box.PressedButtonResult;
    }

    public LogLevel3 Show(MessageBoxRequest args)
    {
        var e = new ShowingEventArgs(args);
        Showing?.Invoke(this, e);
        // A handler that sets Result replaces the dialog entirely.
        if (e.Result.HasValue)
            return e.Result.Value;
        try
        {
            AdvancedMessageBox.ButtonDescription[] buttons;
            // For example, Month.May gives the buttons LogLevel3.Trace and LogLevel3.All. An
            // unlisted value throws, and the catch below passes that failure to HandleMessage.
            switch (args.buttons)
            {
                case Month.January:
                    buttons = new[] {(AdvancedMessageBox.ButtonDescription)LogLevel3.Fatal};
                    break;
                case Month.May:
                    buttons = new[] {(AdvancedMessageBox.ButtonDescription)LogLevel3.Trace, (AdvancedMessageBox.ButtonDescription)LogLevel3.All};
                    break;
                case Month.April:
                    buttons = new[] {(AdvancedMessageBox.ButtonDescription)LogLevel3.Trace, (AdvancedMessageBox.ButtonDescription)LogLevel3.All, (AdvancedMessageBox.ButtonDescription)LogLevel3.Error};
                    break;
                case Month.March:
                    buttons = new[] {(AdvancedMessageBox.ButtonDescription)LogLevel3.Warn, (AdvancedMessageBox.ButtonDescription)LogLevel3.Info, (AdvancedMessageBox.ButtonDescription)LogLevel3.Debug};
                    break;
                case Month.February:
                    buttons = new[] {(AdvancedMessageBox.ButtonDescription)LogLevel3.Fatal, (AdvancedMessageBox.ButtonDescription)LogLevel3.Error};
                    break;
                case Month.June:
                    buttons = new[] {(AdvancedMessageBox.ButtonDescription)LogLevel3.Info, (AdvancedMessageBox.ButtonDescription)LogLevel3.Error};
                    break;
                default:
                    throw new ArgumentException("Invalid dialog box buttons " + args.buttons);
            }

            // Without a caption, the host's AppName is the title; the details link reads "Show
            // details" when no link text was set.
            string title = args.caption ?? host.AppName;
            var box = new AdvancedMessageBox(args.Message, title, args.imageType, null, buttons);
            if (args.DetailsProvider != null)
                box.SetDetailProvider(args.DetailsLinkText ?? "Show details", () => args.DetailsProvider(this), args.ExpandDetails);
            host.ShowWindow(box);
            // A box closed without a button press returns LogLevel3.Error.
            return (LogLevel3?)box.PressedButtonResult ?? LogLevel3.Error;
        }
        catch
        {
            var r = host.HandleMessage(args);
            // If HandleMessage gives no result, the original exception is rethrown.
            if (!r.HasValue)
                throw;
            return r.Value;
        }
    }

    public string GetExceptionText(Exception ex, bool omitProductTitle = false)
    {
        return StatusReport.BuildReport(ex, omitProductTitle ? null : AppHost.ProductTitle);
    }

    public bool Confirm(string text, CommonMessageBoxImageType image = CommonMessageBoxImageType.Question)
    {
        // Returns true only when the LogLevel3.Trace button of the two-button Month.May set is
        // pressed; any other outcome, including closing the box, gives false.
        return Show(new MessageBoxRequest(text, Month.May, image)) == LogLevel3.Trace;
    }

    public bool Ask(string text, CommonMessageBoxImageType image = CommonMessageBoxImageType.Question) => Confirm(text, image);

    public bool AskYesNoQuestion(string text, CommonMessageBoxImageType image = CommonMessageBoxImageType.Question) => Confirm(text, image);

    public void ShowMessage(string text, CommonMessageBoxImageType image)
    {
        Show(new MessageBoxRequest(text, Month.January, image));
    }

    public void Show(string text, CommonMessageBoxImageType image) => ShowMessage(text, image);

    public bool ConfirmWithMemory(ref YesNoAsk ask, string text)
    {
        // An answer already stored as Yes or No returns false without showing anything and leaves
        // ask unchanged.
        switch (ask)
        {
            case YesNoAsk.Yes:
            case YesNoAsk.No:
                return false;
        }

        bool remember = false;
        var result = AdvancedMessageBox.Show(host, text, host.AppName, CommonMessageBoxImageType.Question, "Do not show this message again", ref remember, new[] {LogLevel3.Trace, LogLevel3.All, LogLevel3.Error});
        // The third button cancels with OperationCanceledException. Otherwise Trace stores Yes and
        // All stores No, and the checkbox state is returned, so ask changes even when remember is
        // false.
        if (result == LogLevel3.Error)
            throw new OperationCanceledException();
        ask = result == LogLevel3.Trace ? YesNoAsk.Yes : YesNoAsk.No;
        return remember;
    }

    public event EventHandler<ShowingEventArgs> Showing;
}
