using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class ToolWindowContentBorder : Border
	{
	}
}
