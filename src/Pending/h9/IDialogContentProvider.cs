// Pending (H9): copy of IDialogContentProvider<T> (Core/Core/Shared/SharedInterfaces.cs, out of the build): the model
// of a modal dialog (the ESP-IDF dialogs); the lead merges it.
using System.Windows.Controls;

public interface IDialogContentProvider<T>
{
    UserControl ConfigureWindowAndCreateControl(AppHost host, ModalContentWindow window, Dravidor.GUI.Portable.Controls.Basic.BottomButtonBar buttonBar);
    T CompleteOrThrow(ButtonClickEventArgs args);
}
