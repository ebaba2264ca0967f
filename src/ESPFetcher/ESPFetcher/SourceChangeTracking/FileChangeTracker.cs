/*
 * Adds reference-counted handles to a ChangeTracker. Each handle adds itself to the hub's list on
 * construction and forwards its calls to the hub, so all handles share one set of edits; Fork adds
 * another handle to the same hub. When Dispose removes the last handle, the release callback runs
 * with the hub, outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

public class TrackerHub : ChangeTracker
{
	private readonly Action<TrackerHub> _Release;
	/// <summary>
	/// The list is also the lock for its own changes; tracker calls are forwarded without taking
	/// it.
	/// </summary>
	private List<TrackerHandle> _Handles = new List<TrackerHandle>();
	public TrackerHub(Action<TrackerHub> release)
	{
		_Release = release;
	}

	public ISession CreateHandle()
	{
		return new TrackerHandle(this);
	}

	public override string ToString()
	{
		// Reuses the base text without its brackets, so "[3 changes]" becomes "[3 changes, 2
		// handles]".
		var x = base.ToString().Trim('[', ']');
		lock (_Handles)
			return $"[{x}, {_Handles.Count} handles]";
	}

	class TrackerHandle : ISession, ISelectionHandler, IDisposable
	{
		TrackerHub _Source;
		public TrackerHandle(TrackerHub source)
		{
			_Source = source;
			lock (_Source._Handles)
				_Source._Handles.Add(this);
		}

		public void Dispose()
		{
			bool releasing;
			lock (_Source._Handles)
			{
				_Source._Handles.Remove(this);
				releasing = _Source._Handles.Count == 0;
			}
			// The callback runs after the lock is released, so it does not hold _Handles while it
			// takes other locks.
			if (releasing)
				_Source._Release?.Invoke(_Source);
		}

		public bool Contains(TextRange2 test)
		{
			return _Source.Contains(test);
		}

		public bool Check(TextRange2 test)
		{
			return _Source.Check(test);
		}

		public bool TryMove(ref SourceCoordinates coordinate, bool throwIfInconsistent = true, MappingMode mode = MappingMode.Default)
		{
			return _Source.TryMove(ref coordinate, throwIfInconsistent, mode);
		}

		public SpanMapping[] Ranges => _Source.Ranges;

		/// <summary>
		/// Goes through MapSourceRange, so it throws when the range was touched by an edit.
		/// </summary>
		public TextRange2 MapRange(TextRange2 input)
		{
			return _Source.MapSourceRange(input);
		}

		/// <summary>
		/// An edit recorded through any handle is seen by every handle of the same hub.
		/// </summary>
		public void RecordEdit(SourceCoordinates spanStart, SourceCoordinates spanEnd, SourceCoordinates newEnd)
		{
			_Source.Extend(spanStart, spanEnd, newEnd);
		}

		public SourceCoordinates Move(SourceCoordinates cur, MappingMode mode, bool throwIfInconsistent = true, bool inclusiveEnd = false)
		{
			return _Source.Move(cur, mode, throwIfInconsistent, inclusiveEnd);
		}

		public override string ToString()
		{
			return _Source.ToString();
		}
		/// <summary>
		/// The forked handle counts like any other, so release happens only after every handle of
		/// the hub is disposed.
		/// </summary>
		public ISession Fork()
		{
			return _Source.CreateHandle();
		}
	}

}
