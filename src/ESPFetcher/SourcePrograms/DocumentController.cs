/// <summary>
/// Displays text in an EditorDocument backed by a private TextBuffer, either as a fixed string or
/// as text streamed from an OutputBuffer. SetText first drops any earlier stream binding and
/// empties the buffer. With a source, a TextBinding subscribes, and each chunk is dispatched
/// through the DispatchContext and appended to the end of the buffer. HasContent becomes true once
/// text lands, and HasContentChanged is raised only on a real change.
/// </summary>
public class DocumentController
{
	private class TextBinding : System.IDisposable
	{
		private DocumentController owner;

		private System.IDisposable subscription;

		public TextBinding(DocumentController owner, OutputBuffer source)
		{
			this.owner = owner;
			subscription = source.Subscribe(delegate(OutputBuffer sender, string text)
			{
				this.owner.dispatcher.Dispatch(delegate
				{
					// Checked inside the dispatched callback, so chunks queued before Dispose are
					// ignored once the field no longer holds the subscription.
					if (subscription != null)
					{
						this.owner.OnTextReceived(sender, text);
					}
				}, Phase.None);
			});
		}

		public void Dispose()
		{
			ActionDisposable.Dispose(ref subscription);
		}
	}

	private readonly DispatchContext dispatcher;

	public readonly EditorDocument Editor;

	private bool hasContent;

	private System.IDisposable binding;

	private TextBuffer buffer = new TextBuffer();

	public bool HasContent
	{
		get
		{
			return hasContent;
		}
		private set
		{
			if (hasContent != value)
			{
				hasContent = value;
				this.HasContentChanged?.Invoke(this, System.EventArgs.Empty);
			}
		}
	}

	public event System.EventHandler HasContentChanged;

	public DocumentController(DocumentHost host, DispatchContext dispatcher)
	{
		this.dispatcher = dispatcher;
		Editor = new EditorDocument(host, buffer, false, null, null);
	}

	private void OnTextReceived(OutputBuffer source, string text)
	{
		// TextBuffer.NormalizeRange maps line int.MaxValue to the last line, so each chunk is
		// appended after the existing text.
		buffer.ResolveCoordinates(null, new TextEdit2(TextRange2.FromLine(int.MaxValue, int.MaxValue, int.MaxValue), text, ComparisonKind.Greater));
		HasContent = true;
	}

	public void SetText(OutputBuffer source, string text)
	{
		// The old binding is released before clearing, so text from a previous source cannot land
		// in the new content.
		ActionDisposable.Dispose(ref binding);
		buffer.ResolveCoordinates(null, TextEdit2.ForText("", ComparisonKind.Greater));
		HasContent = false;
		if (source != null)
		{
			Editor.TrackingEnabled = true;
			binding = new TextBinding(this, source);
			return;
		}
		Editor.TrackingEnabled = false;
		if (!string.IsNullOrEmpty(text))
		{
			buffer.ResolveCoordinates(null, TextEdit2.ForText(text, ComparisonKind.Greater));
			HasContent = true;
		}
		Editor.CaretCoordinates = new ZalmeZa.Editor.Coordinates.SourceCoordinates(0, 0);
	}
}
