/*
 * Widens the first child that implements IResizable2 to fill the row. It measures once with that
 * child at its minimum width, then widens it by the free width minus 2 and measures again.
 * Example: constraint 500 and measured width 420 with MinWidth 100 give free 80, so the new width
 * is 178.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Windows.Controls.Primitives;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	public class AutoStretchingToolBarPanel : ToolBarPanel
	{
		protected override Size MeasureOverride(Size constraint)
		{
			UIElementCollection elements;
			// On runtimes older than version 4, the children are read through a non-public
			// property by reflection.
			if (Environment.Version.Major >= 4)
				elements = InternalChildren;
			else
				elements = (UIElementCollection)typeof(ToolBarPanel).GetProperty("UIElementCollection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this, new object[0]);

			var targetElement = elements.OfType<IResizable2>().FirstOrDefault();
			if (targetElement == null)
				return base.MeasureOverride(constraint);

			targetElement.Width = Math.Max(targetElement.MinWidth, 0);
			var m = base.MeasureOverride(constraint);
			var free = constraint.Width - m.Width;


			if (free > 2)
			{
				targetElement.Width = Math.Max((int)(targetElement.MinWidth + free - 2), 0);
			}
			m = base.MeasureOverride(constraint);
			return m;
		}
	}
}
