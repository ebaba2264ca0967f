using MeldeTia.Tools;
using System;
using System.Windows;

namespace Dravidor.GUI.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for MultiStringInputWindow.xaml
    /// </summary>
    public partial class MultiStringInputWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MultiStringInputWindow" /> class.
        /// </summary>
        public MultiStringInputWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the <see cref="MultiStringInputWindow"/> dialog and returns the results as an array of strings.
        /// </summary>
        public static string[] Run(string title, string prompt, string[] initialValues = null)
        {
            MultiStringInputWindow wnd = new MultiStringInputWindow { Title = title };
            wnd.txtPrompt.Text = prompt;
            // Null initial values give an empty box. Lines are joined with CRLF.
            wnd.txtValue.Text = String.Join("\r\n", initialValues ?? new string[] { });
            // Splitting on LF and trimming CR gives {"a","b"} for both "a\r\nb" and "a\nb". An
            // empty box yields one empty string, and cancel yields null.
            if (wnd.ShowDialog() == true)
                return (wnd.txtValue.Text ?? "").Split('\n').ArraySelect(c => c.TrimEnd('\r'));
            return null;
        }
    }
}
