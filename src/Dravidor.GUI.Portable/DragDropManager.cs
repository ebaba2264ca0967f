/*
 * Wraps WPF drag-and-drop: it starts a drag with optionally format-typed data and reads the
 * source, typed data and effects from DragEventArgs.
 */
using System;
using System.Windows;
using System.Windows.Input;

public static class DragDropHelper
{
	public static void StartDragWithData(DependencyObject source, MouseEventArgs e, object data, DragDropEffects allowedEffects, Type dataType = null)
	{
		// With a type, the data goes into a DataObject under that format; without one, WPF wraps
		// the data itself.
		if (dataType != null)
			DragDrop.DoDragDrop(source, new DataObject(dataType, data), allowedEffects);
		else
			DragDrop.DoDragDrop(source, data, allowedEffects);
	}
	public static object GetSource(this DragEventArgs e) => e.Source;

	public static T GetDataOfType<T>(this DragEventArgs e) where T : class => e.Data?.GetData(typeof(T)) as T;

	public static void SetEffects(this DragEventArgs e, DragDropEffects fx) => e.Effects = fx;
}
