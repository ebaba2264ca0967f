// Pending (H9): minimal copy of MessageBoxRequest (Common/MessageBoxRequest.cs, out of the build); the lead merges it.
using Dravidor.GUI.Portable.Dialogs;

public class MessageBoxRequest
{
    private readonly string message;
    public readonly string caption;
    public readonly Month buttons;
    public readonly CommonMessageBoxImageType imageType;
    public virtual string Message { get { return message; } }
    // (H19) The details link, as in Common/MessageBoxRequest.cs (BasicStatusPresenter sets it).
    private bool expandDetails;
    private string detailsLinkText;
    private System.Func<MessageBoxService, string> detailsProvider;
    public bool ExpandDetails { get { return expandDetails; } set { expandDetails = value; } }

    public string DetailsLinkText
    {
        get { return detailsLinkText; }
        private set { detailsLinkText = value; }
    }

    public System.Func<MessageBoxService, string> DetailsProvider
    {
        get { return detailsProvider; }
        private set { detailsProvider = value; }
    }

    public void SetDetails(string caption, System.Func<MessageBoxService, string> provider)
    {
        DetailsLinkText = caption;
        DetailsProvider = provider;
    }

    public MessageBoxRequest(string text, Month buttons, CommonMessageBoxImageType imageType, string title = null)
    {
        caption = title;
        this.buttons = buttons;
        message = text;
        this.imageType = imageType;
    }
}
