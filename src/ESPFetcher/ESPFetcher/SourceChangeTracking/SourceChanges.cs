/*
 * Passes recorded edits to every live tracker. CreateTracker registers a new TrackerHub and
 * returns its first handle; when the hub's last handle is disposed, OnTrackerReleased removes it.
 * The array snapshot is rebuilt under the lock on each change, so BroadcastEdit can iterate
 * without locking.
 */
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

public class EditBroadcaster
{
	public void BroadcastEdit(SpanMapping mapping)
	{
		// An exception from one tracker's Extend leaves the loop, so trackers later in the
		// snapshot do not receive that edit.
		foreach (var tr in _ActiveTrackersArray)
			tr.Extend(mapping.SourceStart, mapping.SourceEnd, mapping.TargetEnd);
	}
	public ISession CreateTracker()
	{
		var t = new TrackerHub(OnTrackerReleased);
		lock (_ActiveTrackers)
		{
			_ActiveTrackers.Add(t);
			_ActiveTrackersArray = _ActiveTrackers.ToArray();
		}
		return t.CreateHandle();
	}
	List<ChangeTracker> _ActiveTrackers = new List<ChangeTracker>();
	ChangeTracker[] _ActiveTrackersArray = new ChangeTracker[0];

	void OnTrackerReleased(TrackerHub t)
	{
		lock (_ActiveTrackers)
		{
			_ActiveTrackers.Remove(t);
			_ActiveTrackersArray = _ActiveTrackers.ToArray();
		}

	}
}
