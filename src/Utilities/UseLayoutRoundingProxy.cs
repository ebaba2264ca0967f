/*
 * Provides an attached UseLayoutRounding whose change callback uses reflection to copy the bool
 * onto the target's own public UseLayoutRounding property, if the target's type has one. Targets
 * without it are left untouched, and any exception thrown while setting it is swallowed.
 */
using System.Windows;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	public static class UseLayoutRoundingProxy
	{
		/// <summary>
		/// The default is false and the callback runs only on change, so setting false first on a
		/// target does nothing.
		/// </summary>
		public static readonly DependencyProperty UseLayoutRoundingProperty = DependencyProperty.RegisterAttached("UseLayoutRounding",  typeof(bool), typeof(UseLayoutRoundingProxy), new PropertyMetadata(false, PropagateUseLayoutRounding));
		public static bool GetUseLayoutRounding(DependencyObject aObject) => (bool)aObject.GetValue(UseLayoutRoundingProperty);
		public static void SetUseLayoutRounding(DependencyObject aObject, bool aValue) => aObject.SetValue(UseLayoutRoundingProperty, aValue);

		private static void PropagateUseLayoutRounding(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d != null)
				if (e.NewValue is bool value)
					try
					{
						var prop = d.GetType().GetProperty("UseLayoutRounding");
						//make sure that the property exists on d
						if (prop != null)
							prop.SetValue(d, value, new object[] { });
					}
					catch
					{ }
		}
	}
}
