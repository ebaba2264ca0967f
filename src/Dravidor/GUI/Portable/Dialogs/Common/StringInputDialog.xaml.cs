/*
 * Asks the user for one line of text in a modal window. ModelImpl holds the title, prompt, label
 * and text with change notifications. ConfigureWindowAndCreateControl copies the title to the
 * window and builds the view around the model, and CompleteOrThrow returns the text once a button
 * is clicked. The view's constructor is private, so the view is only created through the model.
 */
using System;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
namespace Dravidor.GUI.Portable.Dialogs.Common
{
	public partial class StringInputDialog : UserControl
	{
		private StringInputDialog(AppHost service, StringInputDialog.ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}
		public StringInputDialog.ModelImpl Model { get; }
		private readonly AppHost _Service;
		public class ModelImpl : NotifyingModel, IDialogContentProvider<string>
		{
			public ModelImpl(string title, string prompt, string sameLineLabel, string text = null, Action<string> validationCallback = null)
			{
				Title = title;
				Prompt = prompt;
				SameLineLabel = sameLineLabel;
				Text = text;
				// The callback is optional. Without it, any text, including null, is accepted.
				_ValidationCallback = validationCallback;
			}
			public string Title { get { return _Title; } set { _Title = value; RaisePropertyChanged("Title"); } }
			public string Prompt { get { return _Prompt; } set { _Prompt = value; RaisePropertyChanged("Prompt"); } }
			public string SameLineLabel { get { return _SameLineLabel; } set { _SameLineLabel = value; RaisePropertyChanged("SameLineLabel"); } }
			public string Text { get { return _Text; } set { _Text = value; RaisePropertyChanged("Text"); } }

			public string CompleteOrThrow(ButtonClickEventArgs answer)
			{
				// Any button other than OK returns null, so callers see a cancel as null rather
				// than as an empty string.
				if (answer.ClickedButton != CommonBarButton.OK)
					return null;

				// The callback receives the current text. Because it is an Action, it can only
				// reject the text by throwing, and the exception reaches the caller instead of a
				// result.
				_ValidationCallback?.Invoke(_Text);
				return Text;
			}

			public UserControl ConfigureWindowAndCreateControl(AppHost provider, ModalContentWindow wnd, BottomButtonBar bottom)
			{

				// The title is copied once here, so later changes to Title do not reach the
				// window.
				wnd.Title = Title;
				return new StringInputDialog(provider, this);
			}

			private string _Title, _Prompt, _SameLineLabel, _Text;
			private Action<string> _ValidationCallback;
		}
	}
}
