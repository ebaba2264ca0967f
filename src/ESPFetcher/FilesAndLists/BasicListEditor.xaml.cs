using MeldeTia;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    /// <summary>
    /// A basic list editor (browse button only).
    /// </summary>
    public partial class BasicListEditor : UserControl
    {
        
        /// <summary>
        /// Read-only state for the inner text box. Defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(BasicListEditor), new PropertyMetadata(false));

        /// <summary>
        /// The read-only state of the underlying textbox.
        /// </summary>
        public bool IsReadOnly { get { return (bool)GetValue(IsReadOnlyProperty); } set { SetValue(IsReadOnlyProperty, value); } }

        /// <summary>
        /// The actual text.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(BasicListEditor), new PropertyMetadata(TextChanged));

        /// <summary>
        /// Copies dependency property changes into the inner text box; a null value gives null
        /// text.
        /// </summary>
        private static void TextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((d as BasicListEditor) != null)
                (d as BasicListEditor).txt.Text = e.NewValue?.ToString();
        }


        public BasicListEditor()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The actual property.
        /// </summary>
        public string Text
        {
            // The CLR wrapper reads and writes the text box directly, not the dependency property.
            // Bound sources learn of changes only through txt_TextChanged.
            get { return txt.Text; }
            set { txt.Text = value; }
        }

        /// <summary>
        /// Handlers may replace args.Text. With no handler, the current text is written back
        /// unchanged.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var args = new EditListEventArgs { Text = Text };
            EditValue?.Invoke(this, args);
            Text = args.Text;
        }

        /// <summary>
        /// An event supplied when the user clicks the list editing button.
        /// </summary>
        public event EventHandler<EditListEventArgs> EditValue;

        /// <summary>
        /// An event supplied when the user clicks the list editing button.
        /// </summary>
        public class EditListEventArgs : EventArgs
        {
            /// <summary>
            /// Existing text or new text if previously modified by the event handler.
            /// </summary>
            public string Text;
        }

        /// <summary>
        /// Whenever the user types text or uses the dialog, this event allows us to propagate the changes back to data-bound properties.
        /// </summary>
        private void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Writes the text straight to the bound source property by reflection, then refreshes
            // the target. Any failure, such as a missing, read-only or dotted-path property, is
            // swallowed.
            var be = this.GetBindingExpression(TextProperty);
            if (be != null)
            {
                try
                {
                    var src = be.DataItem;
                    src.GetType().GetProperty(be.ParentBinding.Path.Path).SetValue(src, txt.Text, null);
                    be.UpdateTarget();
                }
                catch
                {
                }
            }
        }
    }
}
