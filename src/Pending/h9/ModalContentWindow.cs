// Pending (H9): minimal version of H1's ModalContentWindow: a modal window around a dialog model
// (IDialogContentProvider<T>): the model's control above OK and Cancel (the BottomButtonBar is H1's); a click asks the model for its result
// (CompleteOrThrow), an exception is reported and the window stays open. The lead merges it.
using System;
using System.Windows;
using System.Windows.Controls;
using CommonBarButton = Dravidor.GUI.Portable.Controls.Basic.CommonBarButton;

public class ModalContentWindow : Window
{
	public interface IResultSlot<T>
	{
		T Result { get; }
	}

	class ResultSlot<T> : IResultSlot<T>
	{
		public T Result { get; set; }
	}

	public static ModalContentWindow CreateForModel<T>(AppHost host, IDialogContentProvider<T> model, out IResultSlot<T> result)
	{
		var window = new ModalContentWindow { SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner };
		var slot = new ResultSlot<T>();
		result = slot;
		var bar = new Dravidor.GUI.Portable.Controls.Basic.BottomButtonBar();
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		var panel = new DockPanel();
		DockPanel.SetDock(buttons, Dock.Bottom);
		panel.Children.Add(buttons);
		panel.Children.Add(model.ConfigureWindowAndCreateControl(host, window, bar));
		window.Content = panel;
		foreach (var button in new[] { CommonBarButton.OK, CommonBarButton.Cancel })
		{
			var b = new Button { Content = button.ToString(), MinWidth = 75, Margin = new Thickness(5), IsDefault = button == CommonBarButton.OK, IsCancel = button == CommonBarButton.Cancel };
			b.Click += (s, e) =>
			{
				try
				{
					slot.Result = model.CompleteOrThrow(new ButtonClickEventArgs(button));
					window.DialogResult = button == CommonBarButton.OK;
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception ex)
				{
					host.Report(ex);
				}
			};
			buttons.Children.Add(b);
		}
		return window;
	}
}
