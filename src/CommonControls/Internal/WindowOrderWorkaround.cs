/*
 * Exposes an attached WorkaroundMode property whose change callback passes the new mode to
 * WindowOrderHost.ApplyWorkaroundMode, but only when the property is set on a Window; on any other
 * element the value is stored and nothing else happens.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Controls;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.AttachedProperties.Internal
{
	class WindowOrderWorkaround
	{
		#region WorkaroundMode
		/// <summary>
		/// The default is None and the callback runs only on an actual change, so windows that
		/// never set the property never reach ApplyWorkaroundMode.
		/// </summary>
		public static readonly DependencyProperty WorkaroundModeProperty = DependencyProperty.RegisterAttached("WorkaroundMode", typeof(WindowOrderWorkaroundMode), typeof(WindowOrderWorkaround), new PropertyMetadata(WindowOrderWorkaroundMode.None, OnValidateWindowPresentationChanged));

		public static WindowOrderWorkaroundMode GetWorkaroundMode(DependencyObject aObject) { return (WindowOrderWorkaroundMode)aObject.GetValue(WorkaroundModeProperty); }
		public static void SetWorkaroundMode(DependencyObject aObject, WindowOrderWorkaroundMode value) { aObject.SetValue(WorkaroundModeProperty, value); }

		private static void OnValidateWindowPresentationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is Window w)
				if (e.NewValue is WindowOrderWorkaroundMode)
				{
					var newValue = (WindowOrderWorkaroundMode)e.NewValue;
					WindowOrderHost.ApplyWorkaroundMode(w, newValue);
				}
		}
		#endregion

	}
}
