// Pending (H9): minimal copy of MessageBoxRequest (Common/MessageBoxRequest.cs, out of the build); the lead merges it.
using Dravidor.GUI.Portable.Dialogs;

public class MessageBoxRequest
{
    private readonly string message;
    public readonly string caption;
    public readonly Month buttons;
    public readonly CommonMessageBoxImageType imageType;
    public virtual string Message { get { return message; } }

    public MessageBoxRequest(string text, Month buttons, CommonMessageBoxImageType imageType, string title = null)
    {
        caption = title;
        this.buttons = buttons;
        message = text;
        this.imageType = imageType;
    }
}
