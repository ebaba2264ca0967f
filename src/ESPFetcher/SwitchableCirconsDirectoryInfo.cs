using System.Collections.Generic;
using System;

class SelectionChangedEventArgs2 : EventArgs
{
	public readonly IEnumerable<AugmentedDocumentView.ViewLine> Items;
	public readonly bool IsAdded;
	public SelectionChangedEventArgs2(IEnumerable<AugmentedDocumentView.ViewLine> items, bool isAdded)
	{
		Items = items;
		IsAdded = isAdded;
	}
}

class SegmentChangedEventArgs : EventArgs
{
	public readonly IEditRequestor Document;
	public readonly EditTranslation Span;
	public readonly AugmentedDocumentView.ViewLine[] OldItems;
	public readonly AugmentedDocumentView.ViewLine[] NewItems;
	public readonly bool IsCancelable;

	public int StartLine => Span.StartLine;
	/// <summary>
	/// Counts the replaced lines only. NewItems can be longer or shorter.
	/// </summary>
	public int ItemCount => OldItems.Length;
	/// <summary>
	/// Compares by reference, not by value. It is false when either array is empty.
	/// </summary>
	public bool HasSameFirstItem => OldItems.Length != 0 && NewItems.Length != 0 && ReferenceEquals(OldItems[0], NewItems[0]);

	public SegmentChangedEventArgs(IEditRequestor document, EditTranslation span, AugmentedDocumentView.ViewLine[] oldItems, AugmentedDocumentView.ViewLine[] newItems, bool isCancelable)
	{
		Document = document;
		Span = span;
		OldItems = oldItems;
		NewItems = newItems;
		IsCancelable = isCancelable;
	}
}
