/*
 * Pairs a small search-results overlay control with a model that raises search navigation
 * commands. Each model builds its own overlay and passes itself in, so the control's Model points
 * back at the model that owns it. The Up, Down and Close buttons go through the model's
 * RaiseCommand, which wraps the choice in SearchCommandEventArgs for HandleCommand subscribers.
 * The model's own Close method raises RequestingClose, a separate event, and NavigationText
 * changes notify bindings.
 */
using MeldeTia.Tools;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Terminal
{
    public partial class TerminalSearchResultsOverlay : UserControl
    {
        /// <summary>
        /// The model is the object handed to the display host through IDisplayable;
        /// PresentableControl exposes the overlay it created.
        /// </summary>
        public class ModelImpl : NotifyingModel, IDisplayable
        {
            public object PresentableControl => _Control;
            readonly TerminalSearchResultsOverlay _Control;
            /// <summary>
            /// The control is created here, so each model has exactly one overlay for its whole
            /// lifetime.
            /// </summary>
            public ModelImpl()
            {
                _Control = new TerminalSearchResultsOverlay(this);
            }

            public event TypedEventHandler<IDisplayable> RequestingClose;
            public void OnIsDisplayedChanged(bool isDisplayed) { }
            /// <summary>
            /// Raises RequestingClose with the model as sender; the Close button does not call this
            /// and uses HandleCommand instead.
            /// </summary>
            public void Close()
            {
                RequestingClose?.Invoke(this, EventArgs.Empty);
            }

            public event EventHandler<SearchCommandEventArgs> HandleCommand;
            public void RaiseCommand(SearchCommandEventArgs.SearchCommand command)
            {
                HandleCommand?.Invoke(this, new SearchCommandEventArgs(command));
            }

            string _NavigationText;
            /// <summary>
            /// Setting the text always raises PropertyChanged, even when the value is unchanged.
            /// </summary>
            public string NavigationText
            {
                get { return _NavigationText; }
                set { _NavigationText = value; RaisePropertyChanged(nameof(NavigationText)); }
            }
        }
        public TerminalSearchResultsOverlay(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }
        public ModelImpl Model { get; }

        /// <summary>
        /// Exceptions thrown by HandleCommand subscribers are caught here and passed to
        /// AppHost.Report, so a failing handler does not escape the click event.
        /// </summary>
        private void Up_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RaiseCommand(SearchCommandEventArgs.SearchCommand.Up);
            }
            catch (Exception ex) { AppHost.Report(this, ex); }
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RaiseCommand(SearchCommandEventArgs.SearchCommand.Down);
            }
            catch (Exception ex) { AppHost.Report(this, ex); }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RaiseCommand(SearchCommandEventArgs.SearchCommand.Close);
            }
            catch (Exception ex) { AppHost.Report(this, ex); }
        }
    }
}

/// <summary>
/// Carries which of the three overlay buttons was pressed to HandleCommand subscribers.
/// </summary>
public class SearchCommandEventArgs : System.EventArgs
{
    public readonly SearchCommand Command;
    public enum SearchCommand { Up, Down, Close }

    public SearchCommandEventArgs(SearchCommand command)
    {
        Command = command;
    }
}
