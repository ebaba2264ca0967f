/*
 * Hosts editor elements whose presenter is an IEditorElement as real child controls. A record that
 * has a control is keyed by that control and added as a child. One without a control is kept
 * pending. Hit stores the arrange rectangle reported for a known control and schedules a single
 * arrange, and ArrangeOverride places each control at its last stored rectangle.
 * RemoveStaleElements drops records and pending hosts from other layout generations and calls
 * OnRemovedFromEditor for each.
 */
using Dravidor.GUI.Portable.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

internal class OverlayElementPanel : PortableSimpleControlWithChildren, ILayerStore, IControlsLayer, IHitTester
{
	
	bool _arrangeRequested;

	public bool Hit(UIElement element, Rect box)
	{
		if (_knownOverlays.TryGetValue(element, out var known))
			known.arrangedBounds = box;

		// The flag merges many Hit calls into one InvalidateArrange. ArrangeOverride clears it
		// again.
		if (!_arrangeRequested)
		{
			_arrangeRequested = true;
			InvalidateArrange();
		}
		return true;
	}

	protected override Size ArrangeOverride(Size size)
	{
		foreach (var v in _knownOverlays.Values)
		{
			// A control that has never been reported through Hit is not arranged.
			if (v.arrangedBounds != null)
				v.control.Arrange(v.arrangedBounds.Value);
		}
		_arrangeRequested = false;
		return size;
	}

	public bool TryAddElement(IInlineHost context)
	{
		if (context.Presenter is IEditorElement presenter)
		{
			var element = presenter.Control;
			if (element != null)
			{
				// The indexer replaces any earlier record for the same control.
				_knownOverlays[element] = new ElementRecord(context, presenter, element);
				Children.Add(presenter.Control);
			}
			else
				_pendingOverlays.Add(context);
			return true;
		}

		return false;
	}

	class ElementRecord
	{
		public IInlineHost layoutItem;
		public IEditorElement presenter;
		public UIElement control;
		public Rect? arrangedBounds;

		public ElementRecord(IInlineHost layoutItem, IEditorElement presenter, UIElement control)
		{
			this.layoutItem = layoutItem;
			this.presenter = presenter;
			this.control = control;
		}
	}

	Dictionary<UIElement, ElementRecord> _knownOverlays = new Dictionary<UIElement, ElementRecord>();
	HashSet<IInlineHost> _pendingOverlays = new HashSet<IInlineHost>();
	public void RemoveStaleElements(int? generation)
	{
		// The loop works on a snapshot because entries are removed from the dictionary during
		// iteration.
		foreach (var p in _knownOverlays.ToArray())
		{
			if (p.Value.layoutItem.LastLayoutGeneration != generation)
			{
				Children.Remove(p.Value.control);
				p.Value.layoutItem.DetachFromElement();
				_knownOverlays.Remove(p.Key);
				p.Value.presenter.OnRemovedFromEditor();
			}
		}
		// Pending hosts have no child to remove, so their presenter is only notified.
		foreach (var p in _pendingOverlays.ToArray())
		{
			if (p.LastLayoutGeneration != generation)
			{
				(p.Presenter as IEditorElement)?.OnRemovedFromEditor();
				_pendingOverlays.Remove(p);
			}
		}
	}
}
