using System.Windows;

namespace Dravidor.GUI.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for LogViewWindow.xaml
    /// </summary>
    public partial class LogViewWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogViewWindow" /> class.
        /// </summary>
        public LogViewWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the <see cref="LogViewWindow"/> dialog.
        /// </summary>
        /// <param name="log">The log to show.</param>
        /// <param name="title">The window title.</param>
        public static void Run(TextLog log, string title = null)
        {
            LogViewWindow wnd = new LogViewWindow();
            // The label is shown only when a title is given; otherwise it keeps its XAML
            // visibility.
            if (title != null)
            {
                wnd.label.Content = title;
                wnd.label.Visibility = Visibility.Visible;
            }
            wnd.logBox.DataContext = log;
            // Modal: returns only after the user closes the window.
            wnd.ShowDialog();
        }
    }
}
