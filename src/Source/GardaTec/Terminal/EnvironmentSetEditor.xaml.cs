/*
 * Code-behind for the environment editor. It forwards button clicks and Delete or Backspace
 * presses either to the EnvironmentSet in Environments or to the EnvironmentItem bound to the
 * sender. Each handler catches any exception and passes it to AppHost.Report, so a model failure
 * doesn't escape the event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardaTec.Terminal
{
    /// <summary>
    /// Interaction logic for EnvironmentSetEditor.xaml
    /// </summary>
    public partial class EnvironmentSetEditor : UserControl
    {
        public EnvironmentSetEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The handlers dereference this without a null check; if it is unset, the resulting
        /// exception goes to AppHost.Report.
        /// </summary>
        public static readonly TypedDependencyProperty<EnvironmentSet> EnvironmentsProperty = PropertyRegistrar<EnvironmentSet>.Register2<EnvironmentSetEditor>(nameof(Environments), null, RenderOptions2.None);
        public EnvironmentSet Environments { get => EnvironmentsProperty.GetValue(this); set => EnvironmentsProperty.SetValue(this, value); }

        private void CreateNewPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Environments.AddEnvironment();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Deletion asks the user first, through the host found from this control.
                Environments.RemoveEnvironment(AppHost.FindHost(this, false), Environments.SelectedEnvironment);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void ClonePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Environments.CloneEnvironment(Environments.SelectedEnvironment);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// The button's DataContext picks the environment to extend; a sender without an
        /// EnvironmentItem context does nothing.
        /// </summary>
        private void AddNewVariable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (((sender as Control)?.DataContext) as EnvironmentSet.EnvironmentItem)?.AddVariable();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }


        private void ListBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Delete || e.Key == Key.Back)
                {
                    if (sender is ListBox lb)
                    {
                        // Even with nothing selected, the call still clears the filter and marks
                        // the item dirty.
                        var selectedItems = lb.SelectedItems.OfType<EnvironmentSet.EnvironmentItem.EnvironmentVariable>().ToArray();
                        ((lb.DataContext) as EnvironmentSet.EnvironmentItem)?.RemoveVariables(selectedItems);
                    }
                }
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void EnvListBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Delete || e.Key == Key.Back)
                {
                    if (sender is ListBox lb)
                    {
                        // The selection is copied first because each removal changes the
                        // collection the list shows. Each environment is confirmed separately.
                        foreach (var item in lb.SelectedItems.OfType<EnvironmentSet.EnvironmentItem>().ToArray())
                            Environments.RemoveEnvironment(AppHost.FindHost(this, false), item);
                    }
                }
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }
    }
}
