/*
 * Keeps a navigation history of caret positions across editor documents, plus a per-document
 * record of edits that lets stored positions follow later text changes. CompletionTracker turns
 * editor sessions into a doubly linked list of TrackerNode entries: a commit or a far caret jump
 * adds or finalizes a node, and smaller moves update the current one. Each node stores a
 * ChangeVersion from DocumentChangeTracker. When GetAdjacentNode returns a node, the edits
 * recorded since that version are replayed through SpanMapping.TryMap to shift its position.
 * DocumentChangeTracker subscribes to text buffers, numbers and merges their edits, and lets
 * snapshots list documents changed after a given version. The remaining types help with completion
 * text, line access and UTF-8 decoding that remembers a leading byte order mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public class CompletionTracker
{
	public interface ITrackerNode
	{
		DocumentPath Path { get; }
		SourceCoordinates Location { get; }

		IDisposable Track();
	}

	/// <summary>
	/// Per-document caret state; it reports to its tracker only after Commit has made it the active
	/// session.
	/// </summary>
	private class TrackingSession : ISelectionSession, IDisposable
	{
		private CompletionTracker tracker;
		private IEditorDocument document;
		private SourceCoordinates caret;
		private DocumentEntry node;

		public SourceCoordinates Caret {
			get { return caret; }
			private set { caret = value; }
		}

		public TrackingSession(CompletionTracker owner, IEditorDocument editorDocument, SourceCoordinates initialCaret)
		{
			tracker = owner;
			document = editorDocument;
			Caret = initialCaret;
			// Dictionary.Add throws if this document already has a registered session, so each
			// document can have only one at a time.
			tracker.sessions.Add(editorDocument, this);
		}

		public void Apply(SourceCoordinates newCaret, SyncFlags flags)
		{
			Caret = newCaret;
			// Moves flagged as Write still update Caret but add no history, so the position saved
			// by the next Commit or jump stays current.
			if ((flags & SyncFlags.Write) != 0)
				return;
			tracker.OnCaretMoved(this, newCaret);
		}

		public DocumentPath Path {
			get { return document.Path; }
		}

		public DocumentEntry Node {
			get { return node; }
			internal set { node = value; }
		}

		public void Dispose()
		{
			tracker.sessions.Remove(document);
		}

		public void Commit()
		{
			// Commit makes this session the active one and records a node at its caret; committing
			// the already active session does nothing.
			tracker?.OnCommit(this);
		}
	}

	/// <summary>
	/// One instance per path, shared through the entries dictionary, so nodes can compare documents
	/// by reference.
	/// </summary>
	private class DocumentEntry
	{
		public readonly DocumentPath Path;

		public DocumentEntry(DocumentPath path)
		{
			Path = path;
		}

		public override string ToString()
		{
			return Path.ToString();
		}
	}

	private DocumentChangeTracker changeTracker;
	/// <summary>
	/// Set by TrackerNode.Track while a navigation is in progress; AddNode then reuses this node
	/// instead of creating one.
	/// </summary>
	private TrackerNode activeNode;
	private TrackerNode currentNode;
	private TrackingSession activeSession;
	private Dictionary<IEditorDocument, TrackingSession> sessions = new Dictionary<IEditorDocument, TrackingSession>();
	private Dictionary<DocumentPath, DocumentEntry> entries = new Dictionary<DocumentPath, DocumentEntry>();
	/// <summary>
	/// Caret moves of fewer lines than this, within the current node's document, only move that
	/// node.
	/// </summary>
	public int LineThreshold = 10;

	public CompletionTracker(DocumentChangeTracker documentChangeTracker)
	{
		changeTracker = documentChangeTracker;
	}

	public ISelectionSession CreateSession(IEditorDocument editorDocument, SourceCoordinates initialCaret)
	{
		return new TrackingSession(this, editorDocument, initialCaret);
	}

	public void Reset()
	{
		// Entries, the node list reachable from any kept node, and activeNode are left as they
		// are.
		currentNode = null;
		activeSession = null;
		sessions.Clear();
	}

	private void OnCommit(TrackingSession session)
	{
		if (session == activeSession)
			return;
		activeSession = session;
		if (session.Node == null)
			session.Node = entries.GetOrInsert(session.Path, (DocumentPath path) => new DocumentEntry(path));
		AddNode(session.Node, session.Caret, false);
	}

	private void AddNode(DocumentEntry entry, SourceCoordinates position, bool isFinal)
	{
		// Landing in the node being navigated to: the node being left saves its version, and the
		// navigated node becomes current without adding history.
		if (activeNode?.Document == entry) {
			currentNode?.SaveVersion();
			currentNode = activeNode;
		} else {
			if (entry == currentNode?.Document) {
				// A non-final node on the same document is updated in place; passing isFinal true
				// freezes it, so the next jump creates a new node.
				if (currentNode?.IsFinal == false) {
					currentNode.IsFinal = isFinal;
					currentNode.Position = position;
					return;
				}
			}
			TrackerNode node = new TrackerNode(this, entry, position, isFinal);
			// New nodes go directly after the current one, so any nodes ahead of it are kept after
			// the new node.
			currentNode?.SaveVersion();
			currentNode?.InsertAfter(node);
			currentNode = node;
			return;
		}
	}

	private void OnCaretMoved(TrackingSession session, SourceCoordinates newCaret)
	{
		if (session != activeSession)
			return;
		if (currentNode != null && currentNode.Document == session.Node && Math.Abs(currentNode.Position.Line - newCaret.Line) < LineThreshold) {
			currentNode.Position = newCaret;
		} else {
			// session.Caret already equals newCaret here, because Apply sets it before calling
			// this.
			AddNode(session.Node, session.Caret, true);
		}
	}

	public ITrackerNode GetAdjacentNode(Mode2 direction)
	{
		TrackerNode node;
		// Any direction other than Backward is treated as forward. The tracker's current node is
		// not moved here.
		if (direction != Mode2.Backward) {
			node = currentNode?.Next;
		} else {
			node = currentNode?.Previous;
		}
		if (node == null) {
			return node;
		}
		// Remaps the neighbour's stored position through the edits made since its version was
		// saved.
		node.UpdateFromChanges();
		return node;
	}

	private class TrackerNode : ITrackerNode
	{
		public readonly DocumentEntry Document;
		private SourceCoordinates position;
		private bool isFinal;
		private readonly CompletionTracker tracker;
		private DocumentChangeTracker.ChangeVersion savedVersion;
		private TrackerNode next;
		private TrackerNode previous;

		public SourceCoordinates Position {
			get { return position; }
			set { position = value; }
		}

		public bool IsFinal {
			get { return isFinal; }
			set { isFinal = value; }
		}

		public TrackerNode Next {
			get { return next; }
			private set { next = value; }
		}

		public TrackerNode Previous {
			get { return previous; }
			private set { previous = value; }
		}

		public TrackerNode(CompletionTracker owner, DocumentEntry entry, SourceCoordinates initialPosition, bool final)
		{
			tracker = owner;
			Document = entry;
			Position = initialPosition;
			IsFinal = final;
		}

		public override string ToString()
		{
			return string.Format("{0} @{1}", Document, Position);
		}

		public IDisposable Track()
		{
			// Until the returned object is disposed, AddNode treats a commit on this node's
			// document as arriving at this node.
			ActionDisposable disposable = new ActionDisposable(EndTracking);
			tracker.activeNode = this;
			return disposable;
		}

		public DocumentPath Path {
			get { return Document.Path; }
		}

		public SourceCoordinates Location {
			get { return Position; }
		}

		public void InsertAfter(TrackerNode node)
		{
			// A node can be linked only once; both links must still be null.
			if (node.Next != null || node.Previous != null)
				throw new Exception("The node has already been inserted");
			node.Next = Next;
			TrackerNode oldNext = Next;
			if (oldNext != null)
				oldNext.Previous = node;
			node.Previous = this;
			Next = node;
		}

		internal void SaveVersion()
		{
			// BeginVersion also stops further edits from merging into the change already recorded,
			// so edits made after this point get a version above the saved one.
			savedVersion = tracker.changeTracker.BeginVersion();
		}

		internal void UpdateFromChanges()
		{
			List<SpanMapping> changes = tracker.changeTracker.GetChangesSince(Path, savedVersion);
			SourceCoordinates pos = Position;
			// Changes come oldest first and each mapping applies to the position produced by the
			// previous one; if a change cannot map the position, it is left as it was.
			foreach (var change in changes.EnsureNotNull<SpanMapping>()) {
				SourceCoordinates mapped;
				if (change.TryMap(pos, out mapped))
					pos = mapped;
			}
			Position = pos;
			// The position now reflects all edits so far, so the next update starts from here.
			savedVersion = tracker.changeTracker.BeginVersion();
		}

		private void EndTracking()
		{
			tracker.activeNode = null;
		}
	}
}

public static class EditorTextExtensions
{
	public static TextRange2 GetSegmentAt(this IDisplayNameProvider provider, SourceCoordinates position, ConnectionState mode)
	{
		// The word is found only within the text of the position's own line.
		return Tokenizer.GetWordRange(provider.GetLineText(position.Line), position, mode);
	}

	public static string GetLineText(this IDisplayNameProvider provider, int line)
	{
		// int.MaxValue as the end offset takes everything up to the end of the line.
		return provider.GetDisplayName(new TextRange2(new SourceCoordinates(line, 0), new SourceCoordinates(line, int.MaxValue)), true);
	}

	public static string GetFullText(this ILineIndex index)
	{
		return ((IDisplayNameProvider)index).GetDisplayName(TextRange2.Everything, true);
	}

	public static string[] GetLines(this ILineIndex index)
	{
		// Splits only on '\n', so any '\r' stays at the end of its line; null full text gives
		// null.
		return index.GetFullText()?.Split(new char[] { '\n' }, StringSplitOptions.None);
	}

	public static string ComputeCompletionFilter(this IAnchoredDocument document, SourceCoordinates start, out TextRange2 range, out bool isAtWordEnd, ILogger logger = null)
	{
		range = default(TextRange2);
		isAtWordEnd = false;
		try {
			SourceCoordinates anchor = document.Anchor;
			range = new TextRange2(start, anchor);
			// range is set before this check, so callers receive it even when the empty filter is
			// returned.
			if (anchor <= start || range.Start.Line != range.End.Line)
				return "";
			int length = range.End.CharOffset - range.Start.CharOffset;
			string lineText = ((IDisplayNameProvider)document).GetDisplayName(new TextRange2(range.Start, range.End.WithCharOffset(int.MaxValue)), true);
			string filter = lineText.Substring(0, length);
			// Example: text after start "barBaz" with the anchor three characters in gives filter
			// "bar"; the next character 'B' is an identifier character, so isAtWordEnd is false.
			isAtWordEnd = (filter.Length == lineText.Length || !Tokenizer.IsIdentifierChar(lineText[filter.Length]));
			if (logger != null)
				logger.Log(string.Format("Updated filter for ({0}): '{1}' ({2} characters)", range, filter, filter?.Length), ExportFlags.None);
			return filter;
		} catch (Exception ex) {
			if (logger != null)
				logger.LogException(ex, "while trying to compute completion filter", Availability.None);
			return "";
		}
	}

	public static SourceCoordinates InsertCompletion(this IAnchoredDocument document, string text, bool cutAtCaret = false, bool appendSpace = false)
	{
		SourceCoordinates anchor = document.Anchor;
		TextRange2 word = document.GetSegmentAt(anchor, ConnectionState.Disconnected);
		// With cutAtCaret, only the part of the word before the caret is replaced and the rest is
		// kept; appendSpace takes effect only in this case.
		if (cutAtCaret && anchor.Line == word.Start.Line && anchor.Line == word.End.Line && anchor.CharOffset < word.End.CharOffset) {
			word = new TextRange2(word.Start, word.End.WithCharOffset(anchor.CharOffset));
			if (appendSpace)
				text += " ";
		}
		document.Execute(TextRange2.FromLine(word.Start.Line, word.Start.CharOffset, word.End.CharOffset), text);
		// Example: word "fooBar" at offsets 0..6 with the caret at 3 and text "fooBaz" plus a
		// space gives the line "fooBaz Bar" and a new anchor at 7.
		SourceCoordinates newAnchor = word.Start.WithCharOffset(word.Start.CharOffset + text.Length);
		document.Anchor = newAnchor;
		return newAnchor;
	}
}

public class Utf8BomEncoding : ITextCodec
{
	private class BomAwareEncoder : IByteSource
	{
		private bool writeBom;

		public BomAwareEncoder(bool emitBom)
		{
			writeBom = emitBom;
		}

		public byte[] LoadBytes(string text)
		{
			if (writeBom)
				return Encoding.UTF8.GetBytes(ByteOrderMark + text);
			return Encoding.UTF8.GetBytes(text);
		}
	}

	private const char ByteOrderMark = '\xFEFF';

	/// <summary>
	/// New documents are encoded without a byte order mark.
	/// </summary>
	public IByteSource Create()
	{
		return new BomAwareEncoder(false);
	}

	public string Decode(byte[] bytes, out IByteSource encoder)
	{
		string text = Encoding.UTF8.GetString(bytes);
		// Encoding.UTF8.GetString keeps a leading U+FEFF, so it is removed here, and the returned
		// encoder writes it back when saving.
		if (text.Length > 0 && text[0] == ByteOrderMark) {
			encoder = new BomAwareEncoder(true);
			text = text.Substring(1);
		} else {
			encoder = new BomAwareEncoder(false);
		}
		return text;
	}
}

public struct DocumentChange {
	public readonly DocumentInfo info;
	public readonly string text;

	public DocumentPath Path {
		get { return info.Path; }
	}

	public DocumentChange(DocumentInfo documentInfo, string sourceText)
	{
		info = documentInfo;
		text = sourceText;
	}
}

public class DocumentChangeTracker : LinkedNodeObject
{
	private class TrackedDocument
	{
		/// <summary>
		/// A text change tagged with the global change counter value at which it was recorded.
		/// </summary>
		private struct VersionedChange
		{
			public readonly SpanMapping Change;
			public readonly int Version;

			public VersionedChange(int changeVersion, SpanMapping mapping)
			{
				Change = mapping;
				Version = changeVersion;
			}

			public override string ToString()
			{
				return string.Format("#{0}: {1}", Version, Change);
			}
		}

		private class ChangeSubscription : ILockable, IDisposable
		{
			private readonly TrackedDocument document;
			private readonly TextBuffer buffer;
			private bool isLocked;

			public ChangeSubscription(TrackedDocument trackedDocument, TextBuffer textBuffer)
			{
				document = trackedDocument;
				buffer = textBuffer;
				buffer.StateChanged += new EventHandler<DocumentEventArgs>(OnStateChanged);
			}

			private void OnStateChanged(object sender, DocumentEventArgs e)
			{
				OpenEventArgs openArgs = e as OpenEventArgs;
				if (openArgs != null) {
					document.LastChanged = DateTime.Now;
					// currentVersion counts buffer events for snapshot comparisons and is separate
					// from changeCounter, which numbers the span mappings.
					document.Version = Interlocked.Increment(ref document.owner.currentVersion);
					document.RecordChange(openArgs.Context.GetChange());
				}
			}

			public bool IsLocked {
				get { return isLocked; }
				set { isLocked = value; }
			}

			public bool IsVisible {
				get { return buffer.IsEnabled; }
			}

			public void Dispose()
			{
				// Only the subscription stored in the document detaches and may drop the document.
				if (document.subscription == this) {
					buffer.StateChanged -= new EventHandler<DocumentEventArgs>(OnStateChanged);
					document.subscription = null;
					document.RemoveIfUnused();
				}
			}

			public string GetSourceText()
			{
				return buffer?.Text;
			}
		}

		private readonly DocumentChangeTracker owner;
		public readonly DocumentPath Path;
		private List<VersionedChange> history;
		private VersionedChange current;
		private DateTime lastChanged;
		private int version;
		private ChangeSubscription subscription;

		public TrackedDocument(DocumentChangeTracker tracker, DocumentPath path)
		{
			owner = tracker;
			Path = path;
			Version = tracker.currentVersion;
		}

		public override string ToString()
		{
			return string.Format("{0}: changed @{1}", Path, LastChanged);
		}

		public DateTime LastChanged {
			get { return lastChanged; }
			private set { lastChanged = value; }
		}

		public int Version {
			get { return version; }
			private set { version = value; }
		}

		public bool IsDirty {
			get { return subscription?.IsLocked ?? false; }
		}

		public bool IsActive {
			get { return subscription?.IsVisible ?? false; }
		}

		public DocumentInfo Info {
			get {
				ReadOptions options = (subscription?.IsLocked ?? false) ? ReadOptions.Recursive : ReadOptions.None;
				if (subscription?.IsVisible ?? false)
					options |= ReadOptions.Hidden;
				return new DocumentInfo(Path, options, LastChanged);
			}
		}

		private void RecordChange(SpanMapping change)
		{
			SpanMapping merged;
			// Consecutive edits to the same document merge into one mapping while no BeginVersion
			// has run since and the current change is the newest overall. Example: with the
			// counter at 5, a second edit merges and stays #5; after BeginVersion returns #5, the
			// next edit becomes #6.
			if (current.Version > 0 && owner.lastChangedDocument == this) {
				if (current.Version == owner.changeCounter) {
					SpanMapping? mergeResult = SpanMapping.Merge(current.Change, change);
					if (mergeResult.HasValue) {
						merged = mergeResult.Value;
						current = new VersionedChange(current.Version, merged);
						return;
					}
				}
			}
			(history ?? (history = new List<VersionedChange>())).Add(current);

			int newCounter = owner.changeCounter + 1;
			owner.changeCounter = newCounter;
			current = new VersionedChange(newCounter, change);
			owner.lastChangedDocument = this;
		}

		public void RemoveIfUnused()
		{
			// Without live snapshots oldestSnapshotVersion is int.MaxValue, so any unsubscribed
			// document is dropped.
			if (subscription == null && Version < owner.oldestSnapshotVersion)
				owner.documents.Remove(Path);
		}

		public ILockable Subscribe(TextBuffer textBuffer)
		{
			ChangeSubscription newSubscription = new ChangeSubscription(this, textBuffer);
			// Only the first subscription is kept as the document's own.
			if (subscription == null)
				subscription = newSubscription;
			return newSubscription;
		}

		public DocumentChange Open()
		{
			return new DocumentChange(Info, subscription?.GetSourceText());
		}

		public List<SpanMapping> GetChangesAfter(ChangeVersion version)
		{
			List<SpanMapping> result = new List<SpanMapping>();
			if (history != null)
				foreach (var entry in history) {
					// Strictly greater: changes recorded at the saved version itself were already
					// in place when it was taken.
					if (entry.Version > version.Value)
						result.Add(entry.Change);
				}
			if (current.Version > version.Value)
				result.Add(current.Change);
			return result;
		}
	}

	public struct ChangeVersion
	{
		internal readonly int Value;

		public override string ToString()
		{
			return string.Format("#{0}", Value);
		}

		public ChangeVersion(int value)
		{
			Value = value;
		}
	}

	private int currentVersion;
	private TrackedDocument lastChangedDocument;
	public int CurrentVersion {
		get { return currentVersion; }
	}

	public ChangeVersion BeginVersion()
	{
		lastChangedDocument = null;
		// Returns the current counter value; clearing lastChangedDocument forces the next edit
		// into a new, higher-numbered change.
		return new ChangeVersion(changeCounter);
	}

	private Dictionary<DocumentPath, TrackedDocument> documents = new Dictionary<DocumentPath, TrackedDocument>();
	private HashSet<ChangeSnapshot> snapshots = new HashSet<ChangeSnapshot>();
	/// <summary>
	/// Starts at 1, so the default entries with version 0 never count as new.
	/// </summary>
	private int changeCounter = 1;
	private int oldestSnapshotVersion = int.MaxValue;

	public DocumentChangeTracker(IDocumentManager documentManager)
		: base(documentManager)
	{
	}

	public void Reset()
	{
		lastChangedDocument = null;
		documents.Clear();
		snapshots.Clear();
	}

	public ILockable Subscribe(DocumentPath path, TextBuffer textBuffer)
	{
		Release();
		return documents.GetOrInsert(path, CreateDocument).Subscribe(textBuffer);
	}

	public DocumentInfo[] GetChangedDocuments()
	{
		Release();
		return documents.Values.Where((TrackedDocument doc) => doc.IsDirty).ArraySelect((TrackedDocument doc) => doc.Info);
	}

	public DocumentChange[] GetChanges(DocumentPath firstPath, bool onlyActive = false)
	{
		List<DocumentChange> result = new List<DocumentChange>();
		foreach (var doc in documents.Values) {
			try {
				if (onlyActive && !doc.IsActive)
					continue;
				DocumentChange change = doc.Open();
				// Documents that never received a buffer event keep the default LastChanged and
				// are left out.
				if (change.text != null && change.info.LastChanged != default(DateTime))
					result.Add(change);
			} catch (Exception ex) {
				CommandExtensions.ReportException(this, ex, "failed to open " + doc.Path.ToString());
			}
		}
		if (firstPath.IsValid) {
			// Moves firstPath's entry to the front and shifts the earlier ones back by one,
			// keeping their order. Example: [A, B, C] with C first gives [C, A, B].
			int i = result.IndexOf((DocumentChange change) => change.info.Path == firstPath).GetValueOrDefault(-1);
			if (i > 0) {
				DocumentChange first = result[i];
				for (int l = i; l > 0; l--)
					result[l] = result[l - 1];
				result[0] = first;
			}
		}
		return result.ToArray();
	}

	private void UpdateOldestSnapshot()
	{
		Release();
		oldestSnapshotVersion = int.MaxValue;
		foreach (ChangeSnapshot snapshot in snapshots)
			oldestSnapshotVersion = Math.Min(oldestSnapshotVersion, snapshot.StartVersion);
		// Copied to an array because RemoveIfUnused removes entries from the dictionary while this
		// loop runs.
		foreach (TrackedDocument doc in documents.Values.ToArray())
			doc.RemoveIfUnused();
	}

	public IChangeSnapshot CreateSnapshot()
	{
		return new ChangeSnapshot(this);
	}

	public List<SpanMapping> GetChangesSince(DocumentPath path, ChangeVersion version)
	{
		// Unknown paths yield an empty list, so callers never get null.
		return documents.GetOrDefault(path)?.GetChangesAfter(version) ?? new List<SpanMapping>();
	}

	private TrackedDocument CreateDocument(DocumentPath path)
	{
		return new TrackedDocument(this, path);
	}

	private class ChangeSnapshot : IChangeSnapshot, IDisposable
	{
		private readonly DocumentChangeTracker tracker;
		private readonly DocumentInfo[] items;
		public readonly int StartVersion;

		public ChangeSnapshot(DocumentChangeTracker owner)
		{
			StartVersion = owner.currentVersion;
			// Lowers the pruning bound so documents this snapshot may still need are not removed.
			owner.oldestSnapshotVersion = Math.Min(owner.oldestSnapshotVersion, StartVersion);
			tracker = owner;
			// Captures changed documents whose Info carries the Hidden option, which Info sets
			// when the subscription's buffer is enabled.
			items = owner.GetChangedDocuments().ArrayWhere((DocumentInfo info) => (info.Options & ReadOptions.Hidden) != 0);
			tracker.snapshots.Add(this);
		}

		public void Dispose()
		{
			// Remove succeeds only once, so a second Dispose does not recompute the bound.
			if (tracker.snapshots.Remove(this))
				tracker.UpdateOldestSnapshot();
		}

		public IToolProvider Begin()
		{
			tracker.Release();
			return new SnapshotView(tracker.documents.Values.Where(IsChangedSinceStart).ArraySelect((TrackedDocument doc) => doc.Info));
		}

		public DocumentInfo[] Items()
		{
			return items;
		}

		private bool IsChangedSinceStart(TrackedDocument doc)
		{
			// A document's Version is raised on each buffer event, so this picks documents with an
			// event after the snapshot was made.
			return doc.Version > StartVersion;
		}

		private class SnapshotView : IToolProvider
		{
			private readonly DocumentInfo[] tools;

			public SnapshotView(DocumentInfo[] documents)
			{
				tools = documents;
			}

			public DocumentInfo[] Tools {
				get { return tools; }
			}
		}
	}
}
