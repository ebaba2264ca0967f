using System.Windows;

namespace Dravidor.GUI.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for StringInputWindow.xaml
    /// </summary>
    public partial class StringInputWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringInputWindow" /> class.
        /// </summary>
        public StringInputWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the <see cref="StringInputWindow"/> dialog and returns the entered string.
        /// </summary>
        /// <param name="title">The title of the dialog.</param>
        /// <param name="prompt">The prompt of the dialog.</param>
        /// <param name="field">The name of the input field.</param>
        /// <param name="initialText">Initial text. Pass an empty string instead of null.</param>
        /// <returns></returns>
        public static string Run(string title, string prompt, string field, string initialText = "")
        {
            StringInputWindow wnd = new StringInputWindow { Title = title };
            wnd.txtLabel.Text = field;
            wnd.txtPrompt.Text = prompt;
            wnd.txtValue.Text = initialText;
            // Null means cancelled. An accepted empty box returns "", so callers can tell the two
            // apart.
            if (wnd.ShowDialog() == true)
                return wnd.txtValue.Text;
            return null;
        }
    }
}
