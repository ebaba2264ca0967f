/// <summary>
/// Tracks inline hosts whose presenter is an IAdvancedPresenter, keeps each one paired with that
/// presenter's Host visual, and adds the visual as a child. RemoveStaleElements then takes the
/// current layout generation and removes, detaches and forgets every entry that the latest pass did
/// not touch.
/// </summary>
public class ElementLayer : VisualChildContainer, ILayerStore, IControlsLayer
{
	bool ILayerStore.TryAddElement(IInlineHost context)
	{
		if (context.Presenter is IAdvancedPresenter presenter)
		{
			var adorner = presenter.Host;
			// The entry is stored even when Host is null, so that host is still detached later.
			_knownAdorners.Add(new ElementEntry(context, adorner));
			if (adorner != null)
				VisualChildren.Add(presenter.Host);
			return true;
		}

		return false;
	}

	public void RemoveStaleElements(int? generation)
	{
		// The loop runs backwards so that RemoveAt does not shift entries that are still to be
		// visited.
		for (int i = _knownAdorners.Count - 1; i >= 0; i--)
		{
			if (_knownAdorners[i].layout.LastLayoutGeneration != generation)
			{
				if (_knownAdorners[i].visual != null)
					VisualChildren.Remove(_knownAdorners[i].visual);
				_knownAdorners[i].layout.DetachFromElement();
				_knownAdorners.RemoveAt(i);
			}
		}
	}

	struct ElementEntry
	{
		public IInlineHost layout;
		public System.Windows.Media.Visual visual;

		public ElementEntry(IInlineHost layout, System.Windows.Media.Visual visual)
		{
			this.layout = layout;
			this.visual = visual;
		}
	}

	System.Collections.Generic.List<ElementEntry> _knownAdorners = new System.Collections.Generic.List<ElementEntry>();
}
