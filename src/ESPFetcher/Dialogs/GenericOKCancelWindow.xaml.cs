using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for GenericOKCancelWindow.xaml
    /// </summary>
    public partial class GenericOKCancelWindow : Window
    {
        /// <summary>
        /// The content of the window being shown.
        /// </summary>
        public DialogContent WindowContent { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericOKCancelWindow" /> class.
        /// </summary>
        public GenericOKCancelWindow(DialogContent content, ControlTemplate contentTemplate, object templateContent = null)
        {
            // InitializeComponent must run first so that contentControl exists before it is
            // assigned below.
            InitializeComponent();
            WindowContent = content;

            // A separate surface, when given, becomes the visual content. DataContext still points
            // at the DialogContent, so bindings reach the title and validation.
            contentControl.Content = templateContent ?? content;
            // A null template keeps the one from XAML; the generic Run overload depends on this.
            if (contentTemplate != null)
                contentControl.Template = contentTemplate;
            contentControl.DataContext = content;

            Title = content.WindowTitle;
        }

        /// <summary>
        /// Shows a <see cref="GenericOKCancelWindow"/> containing the specified content and calls <see cref="DialogContent.Validate"/> if the user presses the 'OK' button.
        /// </summary>
        /// <param name="windowContent">The object providing window title and validation logic.</param>
        /// <param name="contentTemplate">The UI template to apply to the window content.</param>
        /// <param name="maxWidth">The maximum window width.</param>
        /// <returns>True if the user presses 'OK' and the validation has been passed.</returns>
        public static bool Run(DialogContent windowContent, ControlTemplate contentTemplate, double? maxWidth = null)
        {
            // This overload has no other way to render the content, so a template is required.
            if (contentTemplate == null)
                throw new ArgumentNullException("contentTemplate");

            var wnd = new GenericOKCancelWindow(windowContent, contentTemplate);
            if (maxWidth.HasValue)
                wnd.MaxWidth = maxWidth.Value;

            // ShowDialog returns bool?, and both null and false count as not accepted.
            return wnd.ShowDialog() == true;
        }

        /// <summary>
        /// Shows a <see cref="GenericOKCancelWindow"/> containing the specified content and calls <see cref="DialogContent.Validate"/> if the user presses the 'OK' button.
        /// </summary>
        /// <typeparam name="T1">The return value type.</typeparam>
        /// <param name="controller">The object providing UI and return value.</param>
        /// <param name="maxWidth">The maximum window width.</param>
        /// <param name="extraActions">Optional actions run before showing the OK/Cancel window.</param>
        /// <returns>A value wrapped as the return value for this particular controller.</returns>
        /// <exception cref="OperationCanceledException">Thrown if the user cancels the window.</exception>
        public static T1 Run<T1>(IDataHost<T1> controller, double? maxWidth = null, Action<Window> extraActions = null)
        {
            // The view is wrapped so the dialog's Validate step calls Create. Result keeps its
            // default until OK is accepted.
            var adapter = new ContentAdapter<T1>(controller.CreateView());
            var wnd = new GenericOKCancelWindow(adapter, null, controller.Surface);
            if (maxWidth.HasValue)
                wnd.MaxWidth = maxWidth.Value;

            if (extraActions != null)
                extraActions(wnd);

            // Anything but an accepted OK, including closing the window, becomes an
            // OperationCanceledException rather than a default result.
            if (wnd.ShowDialog() != true)
                throw new OperationCanceledException();

            return adapter.Result;
        }
        /// <summary>
        /// Adapts an ILabelled view to DialogContent: Label becomes the title and Create runs as
        /// validation.
        /// </summary>
        class ContentAdapter<TResult> : DialogContent
        {
            ILabelled<TResult> _Controller;
            public TResult Result { get; private set; }

            public ContentAdapter(ILabelled<TResult> controller) 
            {
                _Controller = controller;
            }

            public string WindowTitle => _Controller.Label;

            public void Validate()
            {
                Result = _Controller.Create();
            }
        }

        /// <summary>
        /// If Validate throws, Cancel is set so the window stays open, and the exception is
        /// reported instead of propagating.
        /// </summary>
        private void OKCancelBar_OKClicked(object sender, Controls.Basic.OKCancelBar.CancellableEventArgs e)
        {
            try
            {
                WindowContent.Validate();
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                WindowOrderHost.Report(ex);
            }
        }
    }
}
