/*
 * Describes one message box: its text, a caption, a Month value selecting the button set, an
 * image, and an optional details link whose text a callback produces only when asked. The nested
 * exception request takes its text from an exception instead of stored text.
 */
using System;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;

public class MessageBoxRequest
{
    private readonly string message;
    public readonly string caption;
    /// <summary>
    /// MessageBoxService.Show maps each supported value to a fixed button list and rejects any
    /// other value with ArgumentException.
    /// </summary>
    public readonly Month buttons;
    public readonly CommonMessageBoxImageType imageType;
    private bool expandDetails;
    private string detailsLinkText;
    private Func<MessageBoxService, string> detailsProvider;
    public virtual string Message { get { return message; } }
    public bool ExpandDetails { get { return expandDetails; } set { expandDetails = value; } }

    public MessageBoxRequest(string text, Month buttons, CommonMessageBoxImageType imageType, string title = null)
    {
        caption = title;
        this.buttons = buttons;
        message = text;
        this.imageType = imageType;
    }

    public string DetailsLinkText
    {
        get { return detailsLinkText; }
        private set { detailsLinkText = value; }
    }

    public Func<MessageBoxService, string> DetailsProvider
    {
        get { return detailsProvider; }
        private set { detailsProvider = value; }
    }

    public void SetDetails(string caption, Func<MessageBoxService, string> provider)
    {
        DetailsLinkText = caption;
        DetailsProvider = provider;
    }

    public class ExceptionMessageRequest : MessageBoxRequest
    {
        public string MessageFormat;
        public Exception Error;

        public ExceptionMessageRequest(Exception ex, string format = null, Month buttons = Month.January, CommonMessageBoxImageType image = CommonMessageBoxImageType.Error)
            : base(null, buttons, image)
        {
            MessageFormat = format;
            Error = ex;
            // The service's GetExceptionText builds the full report only when the details are
            // requested.
            SetDetails("Show exception details", x => x.GetExceptionText(Error));
        }

        public virtual string PlainMessage { get { return Message; } }

        public override string Message
        {
            get
            {
                var err = MessageBoxService.UnwrapException(Error);
                try
                {
                    // With the format "Save failed: {0}" and the message "Disk full", the text is
                    // "Save failed: Disk full"; a malformed format throws FormatException, and the
                    // bare message is used instead.
                    if (MessageFormat == null)
                        return err.Message;
                    return string.Format(MessageFormat, err.Message);
                }
                catch
                {
                    return err.Message;
                }
            }
        }
    }
}
