/*
 * Reports a clicked grid header's column index and, when that column's DisplayMemberBinding is a
 * Binding, its property path (otherwise null).
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;

public class HeaderClickedEventArgs : EventArgs
{
	public readonly int ColumnIndex;
	private readonly GridViewColumnHeader _Header;

	public string ColumnBindingPath
	{
		get { return (_Header?.Column?.DisplayMemberBinding as Binding)?.Path?.Path; }
	}

	public HeaderClickedEventArgs(GridViewColumnHeader header, int columnIndex)
	{
		_Header = header;
		ColumnIndex = columnIndex;
	}
}
