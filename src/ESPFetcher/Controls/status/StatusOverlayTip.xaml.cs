/*
 * Holds a StatusReport in a typed Status dependency property, registered through PropertyRegistrar
 * and read and written through its typed accessors.
 */
using MeldeTia;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.Controls.Status
{
    /// <summary>
    /// Interaction logic for StatusOverlayTip.xaml
    /// </summary>
    public partial class StatusOverlayTip : UserControl
    {
		public static readonly TypedDependencyProperty<StatusReport> StatusProperty = PropertyRegistrar<StatusReport>.Register2<StatusOverlayTip>("Status", null, RenderOptions2.None2);
		public StatusReport Status { get => StatusProperty.GetActualValue(this); set => StatusProperty.SetActualValue(this, value); }

		public StatusOverlayTip()
        {
            InitializeComponent();
        }
    }
}
