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

		public TrackingSession(CompletionTracker a2, IEditorDocument a3, SourceCoordinates a4)
		{
			tracker = a2;
			document = a3;
			Caret = a4;
			tracker.sessions.Add(a3, this);
		}

		public void Apply(SourceCoordinates a2, SyncFlags a3)
		{
			Caret = a2;
			if ((a3 & SyncFlags.Write) != 0)
				return;
			tracker.OnCaretMoved(this, a2);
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
			tracker?.OnCommit(this);
		}
	}

	private class DocumentEntry
	{
		public readonly DocumentPath Path;

		public DocumentEntry(DocumentPath a2)
		{
			Path = a2;
		}

		public override string ToString()
		{
			return Path.ToString();
		}
	}

	private DocumentChangeTracker changeTracker;
	private TrackerNode activeNode;
	private TrackerNode currentNode;
	private TrackingSession activeSession;
	private Dictionary<IEditorDocument, TrackingSession> sessions = new Dictionary<IEditorDocument, TrackingSession>();
	private Dictionary<DocumentPath, DocumentEntry> entries = new Dictionary<DocumentPath, DocumentEntry>();
	public int LineThreshold = 10;

	public CompletionTracker(DocumentChangeTracker a2)
	{
		changeTracker = a2;
	}

	public ISelectionSession CreateSession(IEditorDocument a2, SourceCoordinates a3)
	{
		return new TrackingSession(this, a2, a3);
	}

	public void Reset()
	{
		currentNode = null;
		activeSession = null;
		sessions.Clear();
	}

	private void OnCommit(TrackingSession a2)
	{
		if ((object)a2 == (object)activeSession)
			return;
		activeSession = a2;
		if (a2.Node == null)
			a2.Node = entries.GetOrInsert(a2.Path, (DocumentPath a1) => new DocumentEntry(a1));
		AddNode(a2.Node, a2.Caret, false);
	}

	private void AddNode(DocumentEntry a2, SourceCoordinates a3, bool a4)
	{
		if ((object)activeNode?.Document == (object)a2) {
			currentNode?.SaveVersion();
			currentNode = activeNode;
		} else {
			if ((object)a2 == (object)currentNode?.Document) {
				if (currentNode?.IsFinal == false) {
					currentNode.IsFinal = a4;
					currentNode.Position = a3;
					return;
				}
			}
			TrackerNode a = new TrackerNode(this, a2, a3, a4);
			currentNode?.SaveVersion();
			currentNode?.InsertAfter(a);
			currentNode = a;
			return;
		}
	}

	private void OnCaretMoved(TrackingSession a2, SourceCoordinates a3)
	{
		if ((object)a2 != (object)activeSession)
			return;
		if (currentNode != null && (object)currentNode.Document == (object)a2.Node && Math.Abs(currentNode.Position.Line - a3.Line) < LineThreshold) {
			currentNode.Position = a3;
		} else {
			AddNode(a2.Node, a2.Caret, true);
		}
	}

	public ITrackerNode GetAdjacentNode(Mode2 a2)
	{
		TrackerNode a;
		if (a2 != Mode2.Backward) {
			a = currentNode?.Next;
		} else {
			a = currentNode?.Previous;
		}
		TrackerNode b = a;
		if (b == null) {
			return a;
		}
		b.UpdateFromChanges();
		return a;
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

		public TrackerNode(CompletionTracker a2, DocumentEntry a3, SourceCoordinates a4, bool a5)
		{
			tracker = a2;
			Document = a3;
			Position = a4;
			IsFinal = a5;
		}

		public override string ToString()
		{
			return string.Format("{0} @{1}", Document, Position);
		}

		public IDisposable Track()
		{
			ActionDisposable a = new ActionDisposable(EndTracking);
			tracker.activeNode = this;
			return a;
		}

		public DocumentPath Path {
			get { return Document.Path; }
		}

		public SourceCoordinates Location {
			get { return Position; }
		}

		public void InsertAfter(TrackerNode a2)
		{
			if (a2.Next != null || a2.Previous != null)
				throw new Exception("The node has already been inserted");
			a2.Next = Next;
			TrackerNode a = Next;
			if (a != null)
				a.Previous = a2;
			a2.Previous = this;
			Next = a2;
		}

		internal void SaveVersion()
		{
			savedVersion = tracker.changeTracker.BeginVersion();
		}

		internal void UpdateFromChanges()
		{
			List<SpanMapping> e = tracker.changeTracker.GetChangesSince(Path, savedVersion);
			SourceCoordinates a = Position;
			foreach (var c in e.EnsureNotNull<SpanMapping>()) {
				SourceCoordinates d;
				if (c.TryMap(a, out d))
					a = d;
			}
			Position = a;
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
	public static TextRange2 GetSegmentAt(this IDisplayNameProvider a1, SourceCoordinates a2, ConnectionState a3)
	{
		return Tokenizer.GetWordRange(a1.GetLineText(a2.Line), a2, a3);
	}

	public static string GetLineText(this IDisplayNameProvider a1, int a2)
	{
		return a1.GetDisplayName(new TextRange2(new SourceCoordinates(a2, 0), new SourceCoordinates(a2, int.MaxValue)), true);
	}

	public static string GetFullText(this ILineIndex a1)
	{
		return ((IDisplayNameProvider)a1).GetDisplayName(TextRange2.Everything, true);
	}

	public static string[] GetLines(this ILineIndex a1)
	{
		return a1.GetFullText()?.Split(new char[] { '\n' }, StringSplitOptions.None);
	}

	public static string ComputeCompletionFilter(this IAnchoredDocument a1, SourceCoordinates a2, out TextRange2 a3, out bool a4, ILogger a5 = null)
	{
		a3 = default(TextRange2);
		a4 = false;
		try {
			SourceCoordinates a = a1.Anchor;
			a3 = new TextRange2(a2, a);
			if (a <= a2 || a3.Start.Line != a3.End.Line)
				return "";
			int b = a3.End.CharOffset - a3.Start.CharOffset;
			string c = ((IDisplayNameProvider)a1).GetDisplayName(new TextRange2(a3.Start, a3.End.WithCharOffset(int.MaxValue)), true);
			string d = c.Substring(0, b);
			a4 = (d.Length == c.Length || !Tokenizer.IsIdentifierChar(c[d.Length]));
			if (a5 != null)
				a5.Log(string.Format("Updated filter for ({0}): '{1}' ({2} characters)", a3, d, d?.Length), ExportFlags.None);
			return d;
		} catch (Exception h) {
			if (a5 != null)
				a5.LogException(h, "while trying to compute completion filter", Availability.None);
			return "";
		}
	}

	public static SourceCoordinates InsertCompletion(this IAnchoredDocument a1, string a2, bool a3 = false, bool a4 = false)
	{
		SourceCoordinates a = a1.Anchor;
		TextRange2 b = a1.GetSegmentAt(a, ConnectionState.Disconnected);
		if (a3 && a.Line == b.Start.Line && a.Line == b.End.Line && a.CharOffset < b.End.CharOffset) {
			b = new TextRange2(b.Start, b.End.WithCharOffset(a.CharOffset));
			if (a4)
				a2 += " ";
		}
		a1.Execute(TextRange2.FromLine(b.Start.Line, b.Start.CharOffset, b.End.CharOffset), a2);
		SourceCoordinates c = b.Start.WithCharOffset(b.Start.CharOffset + a2.Length);
		a1.Anchor = c;
		return c;
	}
}

public class Utf8BomEncoding : ITextCodec
{
	private class BomAwareEncoder : IByteSource
	{
		private bool writeBom;

		public BomAwareEncoder(bool a2)
		{
			writeBom = a2;
		}

		public byte[] LoadBytes(string a2)
		{
			if (writeBom)
				return Encoding.UTF8.GetBytes("\xFEFF" + a2);
			return Encoding.UTF8.GetBytes(a2);
		}
	}

	private const char ByteOrderMark = '\xFEFF';

	public IByteSource Create()
	{
		return new BomAwareEncoder(false);
	}

	public string Decode(byte[] a2, out IByteSource a3)
	{
		string a = Encoding.UTF8.GetString(a2);
		if (a.Length > 0 && a[0] == '\xFEFF') {
			a3 = new BomAwareEncoder(true);
			a = a.Substring(1);
		} else {
			a3 = new BomAwareEncoder(false);
		}
		return a;
	}
}

public struct DocumentChange {
	public readonly DocumentInfo info;
	public readonly string text;

	public DocumentPath Path {
		get { return info.Path; }
	}

	public DocumentChange(DocumentInfo a2, string a3)
	{
		info = a2;
		text = a3;
	}
}

public class DocumentChangeTracker : LinkedNodeObject
{
	private class TrackedDocument
	{
		private struct VersionedChange
		{
			public readonly SpanMapping Change;
			public readonly int Version;

			public VersionedChange(int a2, SpanMapping a3)
			{
				Change = a3;
				Version = a2;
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

			public ChangeSubscription(TrackedDocument a2, TextBuffer a3)
			{
				document = a2;
				buffer = a3;
				buffer.StateChanged += new EventHandler<DocumentEventArgs>(OnStateChanged);
			}

			private void OnStateChanged(object a2, DocumentEventArgs a3)
			{
				OpenEventArgs a = a3 as OpenEventArgs;
				if (a != null) {
					document.LastChanged = DateTime.Now;
					document.Version = Interlocked.Increment(ref document.owner.currentVersion);
					document.RecordChange(a.Context.GetChange());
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
				if ((object)document.subscription == (object)this) {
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

		public TrackedDocument(DocumentChangeTracker a2, DocumentPath a3)
		{
			owner = a2;
			Path = a3;
			Version = a2.currentVersion;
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
				ReadOptions a = (subscription?.IsLocked ?? false) ? ReadOptions.Recursive : ReadOptions.None;
				if (subscription?.IsVisible ?? false)
					a |= ReadOptions.Hidden;
				return new DocumentInfo(Path, a, LastChanged);
			}
		}

		private void RecordChange(SpanMapping a2)
		{
			SpanMapping a;
			if (current.Version > 0 && (object)owner.lastChangedDocument == (object)this) {
				if (current.Version == owner.changeCounter) {
					SpanMapping? b = SpanMapping.Merge(current.Change, a2);
					if (b.HasValue) {
						a = b.Value;
						current = new VersionedChange(current.Version, a);
						return;
					}
				}
			}
			(history ?? (history = new List<VersionedChange>())).Add(current);

			var tmp = owner;
			int a1 = tmp.changeCounter + 1;
			tmp.changeCounter = a1;
			current = new VersionedChange(a1, a2);
			owner.lastChangedDocument = this;
		}

		public void RemoveIfUnused()
		{
			if (subscription == null && Version < owner.oldestSnapshotVersion)
				owner.documents.Remove(Path);
		}

		public ILockable Subscribe(TextBuffer a2)
		{
			ChangeSubscription a = new ChangeSubscription(this, a2);
			if (subscription == null)
				subscription = a;
			return a;
		}

		public DocumentChange Open()
		{
			return new DocumentChange(Info, subscription?.GetSourceText());
		}

		public List<SpanMapping> GetChangesAfter(ChangeVersion a2)
		{
			List<SpanMapping> a = new List<SpanMapping>();
			if (history != null)
				foreach (var c in history) {
					if (c.Version > a2.Value)
						a.Add(c.Change);
				}
			if (current.Version > a2.Value)
				a.Add(current.Change);
			return a;
		}
	}

	public struct ChangeVersion
	{
		internal readonly int Value;

		public override string ToString()
		{
			return string.Format("#{0}", Value);
		}

		public ChangeVersion(int a2)
		{
			Value = a2;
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
		return new ChangeVersion(changeCounter);
	}

	private Dictionary<DocumentPath, TrackedDocument> documents = new Dictionary<DocumentPath, TrackedDocument>();
	private HashSet<ChangeSnapshot> snapshots = new HashSet<ChangeSnapshot>();
	private int changeCounter = 1;
	private int oldestSnapshotVersion = int.MaxValue;

	public DocumentChangeTracker(IDocumentManager a2)
		: base(a2)
	{
	}

	public void Reset()
	{
		lastChangedDocument = null;
		documents.Clear();
		snapshots.Clear();
	}

	public ILockable Subscribe(DocumentPath a2, TextBuffer a3)
	{
		Release();
		return documents.GetOrInsert(a2, CreateDocument).Subscribe(a3);
	}

	public DocumentInfo[] GetChangedDocuments()
	{
		Release();
		return documents.Values.Where((TrackedDocument a1) => a1.IsDirty).ArraySelect((TrackedDocument a1) => a1.Info);
	}

	public DocumentChange[] GetChanges(DocumentPath a2, bool a3 = false)
	{
		List<DocumentChange> b = new List<DocumentChange>();
		foreach (var d in documents.Values) {
			try {
				if (a3 && !d.IsActive)
					continue;
				DocumentChange e = d.Open();
				if (e.text != null && e.info.LastChanged != default(DateTime))
					b.Add(e);
			} catch (Exception g) {
				CommandExtensions.ReportException(this, g, "failed to open " + d.Path.ToString());
			}
		}
		if (a2.IsValid) {
			int i = b.IndexOf((DocumentChange a1) => a1.info.Path == a2).GetValueOrDefault(-1);
			if (i > 0) {
				DocumentChange k = b[i];
				for (int l = i; l > 0; l--)
					b[l] = b[l - 1];
				b[0] = k;
			}
		}
		return b.ToArray();
	}

	private void UpdateOldestSnapshot()
	{
		Release();
		oldestSnapshotVersion = int.MaxValue;
		foreach (ChangeSnapshot b in snapshots)
			oldestSnapshotVersion = Math.Min(oldestSnapshotVersion, b.StartVersion);
		foreach (TrackedDocument e in documents.Values.ToArray())
			e.RemoveIfUnused();
	}

	public IChangeSnapshot CreateSnapshot()
	{
		return new ChangeSnapshot(this);
	}

	public List<SpanMapping> GetChangesSince(DocumentPath a2, ChangeVersion a3)
	{
		return documents.GetOrDefault(a2)?.GetChangesAfter(a3) ?? new List<SpanMapping>();
	}

	private TrackedDocument CreateDocument(DocumentPath a2)
	{
		return new TrackedDocument(this, a2);
	}

	private class ChangeSnapshot : IChangeSnapshot, IDisposable
	{
		private readonly DocumentChangeTracker tracker;
		private readonly DocumentInfo[] items;
		public readonly int StartVersion;

		public ChangeSnapshot(DocumentChangeTracker a2)
		{
			StartVersion = a2.currentVersion;
			a2.oldestSnapshotVersion = Math.Min(a2.oldestSnapshotVersion, StartVersion);
			tracker = a2;
			items = a2.GetChangedDocuments().ArrayWhere((DocumentInfo a1) => (a1.Options & ReadOptions.Hidden) != 0);
			tracker.snapshots.Add(this);
		}

		public void Dispose()
		{
			if (tracker.snapshots.Remove(this))
				tracker.UpdateOldestSnapshot();
		}

		public IToolProvider Begin()
		{
			tracker.Release();
			return new SnapshotView(tracker.documents.Values.Where(IsChangedSinceStart).ArraySelect((TrackedDocument a1) => a1.Info));
		}

		public DocumentInfo[] Items()
		{
			return items;
		}

		private bool IsChangedSinceStart(TrackedDocument a2)
		{
			return a2.Version > StartVersion;
		}

		private class SnapshotView : IToolProvider
		{
			private readonly DocumentInfo[] tools;

			public SnapshotView(DocumentInfo[] a2)
			{
				tools = a2;
			}

			public DocumentInfo[] Tools {
				get { return tools; }
			}
		}
	}
}
