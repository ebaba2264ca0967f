/*
 * Declares IActivatable, an IEditRequestor that also reports whether it is active.
 */
using System.Windows;
using Dravidor.GUI.WPF.Commands;
using MeldeTia.Tools;
using ZalmeZa.Editor.Interfaces;

public interface IActivatable : IEditRequestor
{
	bool IsActive { get; }
}
