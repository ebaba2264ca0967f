/*
 * A user control with a text box and a clear button, exposing Text and hover brushes as dependency
 * properties. Clearing writes null to Text through DependencyValueHelper instead of assigning the
 * property directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for ClearableTextBox.xaml
	/// </summary>
	public partial class ClearableTextBox : UserControl
	{
		public static readonly DependencyProperty HoverFillProperty = DependencyProperty.Register("HoverFill", typeof(Brush), typeof(ClearableTextBox), new PropertyMetadata(null));
		public static readonly DependencyProperty HoverBorderProperty = DependencyProperty.Register("HoverBorder", typeof(Brush), typeof(ClearableTextBox), new PropertyMetadata(null));
		/// <summary>
		/// With BindsTwoWayByDefault, a binding on Text pushes typed or cleared text back to its
		/// source without Mode=TwoWay being set.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ClearableTextBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public ClearableTextBox()
		{
			InitializeComponent();
		}

		public Brush HoverFill
		{
			get { return (Brush)GetValue(HoverFillProperty); }
			set { SetValue(HoverFillProperty, value); }
		}

		public Brush HoverBorder
		{
			get { return (Brush)GetValue(HoverBorderProperty); }
			set { SetValue(HoverBorderProperty, value); }
		}

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		private void Clear_Click(object sender, RoutedEventArgs e)
		{
			// Uses AccessKind.WriteIfUnbound. How bound and unbound Text are treated is left to
			// DependencyValueHelper.
			DependencyValueHelper.WriteValue(this, TextProperty, null, AccessKind.WriteIfUnbound);
		}

		public void FocusOnTextBox()
		{
			txtBox.Focus();
		}
	}
}
