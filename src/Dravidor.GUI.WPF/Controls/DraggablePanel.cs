/*
 * Declares an internal layout contract exposing an element's offset vector and its size.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MeldeTia.Tools;

internal interface IElementLayout
{
	Vector Offset { get; }

	Size ElementSize { get; }
}
