/*
 * Tracks one logical source position together with its cached visual EditPosition, converting
 * between them through the layout engine. The dirty flag is true when cachedVisual is current and
 * false when it must be recomputed. Setting the logical position clears that flag and raises
 * Changed, and the next Visual read recomputes the visual position and raises Resolving. Setting
 * Visual converts back to source coordinates; if that fails, it keeps the previous logical
 * position and sets IsMismatched.
 */
using System;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;

internal class PositionTracker
{
	/// <summary>
	/// Forces the next Visual read to recompute the cached visual position.
	/// </summary>
	public void Invalidate()
	{
		dirty = false;
	}

	public event Action<PositionTracker, EditPosition> Resolving;
	public EditPosition Visual
	{
		get
		{
			// Recomputes lazily; an invalid logical position yields a default EditPosition.
			if (!dirty)
			{
				if (!logicalPosition.Valid)
					cachedVisual = default(EditPosition);
				else
					cachedVisual = provider.ToPosition(logicalPosition);
				Resolving?.Invoke(this, cachedVisual);
				dirty = true;
			}
			return cachedVisual;
		}
		set
		{
			// An equal value raises no event and leaves IsMismatched as it was.
			if (cachedVisual.Equals(value))
				return;
			cachedVisual = value;
			if (value.HasLine)
			{
				SourceCoordinates position = provider.ToSource(value);
				if (position.Valid)
					logicalPosition = position;
				// When conversion fails, logicalPosition keeps its old value while cachedVisual
				// already holds the new one.
				IsMismatched = !position.Valid;
			}
			else
			{
				logicalPosition = SourceCoordinates.Invalid;
				IsMismatched = false;
			}
			// Visual edits report Kind Off with no SyncFlags; logical changes report On with the
			// caller's reason.
			Changed?.Invoke(this, new CoordinatesChangedEventArgs(ToggleState2.Off, SyncFlags.None));
		}
	}
	public event EventHandler<CoordinatesChangedEventArgs> Changed;
	bool dirty = true;

	private bool mismatched;
	public bool IsMismatched
	{
		get
		{
			return mismatched;
		}
		private set
		{
			mismatched = value;
		}
	}
	private object syncRoot = new object();
	SourceCoordinates logicalPosition = SourceCoordinates.Invalid;
	EditPosition cachedVisual;
	private IPositionMapper provider;
	private readonly bool pIsReadonly;
	public PositionTracker(ILayoutEngine layoutEngine, string name, bool IsReadonly = false)
	{
		provider = layoutEngine;
		pIsReadonly = IsReadonly;
	}
	public SourceCoordinates Logical
	{
		get
		{
			lock (syncRoot)
			{
				return logicalPosition;
			}
		}
		set
		{
            SetLogical(value, SyncFlags.None);
		}
	}

	/// <summary>
	/// The cache flag is cleared even when the value is unchanged. The comparison happens inside
	/// the lock, and Changed is raised after the lock is released.
	/// </summary>
	public void SetLogical(SourceCoordinates Value, SyncFlags Reason)
	{
		dirty = false;
		lock (syncRoot)
		{
			if (Value == logicalPosition)
				return;
			logicalPosition = Value;
		}
		Changed?.Invoke ( this, new CoordinatesChangedEventArgs ( ToggleState2.On, Reason ) );
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append(string.Format("logical: {0}, visual:", logicalPosition));
		if (IsMismatched)
			sb.Append("MISMATCHED");
		else if (!dirty)
			sb.Append("PENDING");
		else
			sb.Append(cachedVisual.ToString());
		return sb.ToString();
	}
}

/// <summary>
/// Kind tells a visual-side change (Off) from a logical one (On), and Source carries the SyncFlags
/// reason.
/// </summary>
public class CoordinatesChangedEventArgs : EventArgs
{
	public readonly ToggleState2 Kind;
	public readonly SyncFlags Source;
	public CoordinatesChangedEventArgs(ToggleState2 Kind, SyncFlags Source)
	{
		this.Kind = Kind;
		this.Source = Source;
	}
}
