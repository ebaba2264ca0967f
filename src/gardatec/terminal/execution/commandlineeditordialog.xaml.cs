/*
 * A modal dialog that edits a command line split over several lines in a code-font editor. The OK
 * button joins the lines back into one line with spaces.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using MeldeTia.Tools;
using GardaTec.Terminal;
using Dravidor.GUI.Portable.Dialogs;

namespace GardaTec.Terminal
{
	/// <summary>
	/// Interaction logic for CommandLineEditorDialog.xaml
	/// </summary>
	public partial class CommandLineEditorDialog : UserControl
	{
		readonly AppHost _Service;

		private CommandLineEditorDialog(AppHost service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
			editorHost.Content = new Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter(model.CommandLineDocument, Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter.AdvancedEditorPresenterFlags.UseCodeFonts);
		}
		public ModelImpl Model { get; }

		public class ModelImpl : NotifyingModel, IDialogContentProvider<string>
		{
			public EditorDocument CommandLineDocument { get; }

			TextBuffer _InnerDocument;

			public ModelImpl(DocumentHost previewCommandTracker, string initialCommandLine)
			{
				// The pieces from SplitCommandLine are placed one per line in the buffer.
				var lines = StringTools.SplitCommandLine(initialCommandLine);
				_InnerDocument = new TextBuffer(string.Join("\n", lines.ToArray()));

				CommandLineDocument = new EditorDocument(previewCommandTracker, _InnerDocument, false, null, null);
			}

			/// <summary>
			/// Any button other than OK returns null.
			/// </summary>
			public string CompleteOrThrow(ButtonClickEventArgs invocation)
			{
				if (invocation.ClickedButton == CommonBarButton.OK)
				{
					var lines = CommandLineDocument.TextSource.GetNames(false);
					return string.Join(" ", lines);
				}
				return null;
			}

			public UserControl ConfigureWindowAndCreateControl(AppHost service, ModalContentWindow window, BottomButtonBar bottomButtonBar)
			{
				return new CommandLineEditorDialog(service, this);
			}
		}
	}
}
