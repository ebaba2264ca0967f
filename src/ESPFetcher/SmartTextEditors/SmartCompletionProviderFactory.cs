using System.Collections.Generic;
using System.Windows.Controls;

public class TextChangeInfo
{
	public readonly char TypedChar;
	readonly string OldText;
	readonly TextChange[] TextChanges;

	public TextChangeInfo(string oldText, System.Collections.Generic.ICollection<TextChange> changes)
	{
		var arr = changes != null ? System.Linq.Enumerable.ToArray(changes) : null;
		if (arr != null && arr.Length == 1 && oldText != null && arr[0].AddedLength == 1 && arr[0].Offset >= 0 && arr[0].Offset < oldText.Length)
			TypedChar = oldText[arr[0].Offset];

		OldText = oldText;
		TextChanges = changes != null ? System.Linq.Enumerable.ToArray(changes) : null;
	}

	public override string ToString()
	{
		return $"{OldText} ({TextChanges?.Length} changes)";
	}

	public bool TryMapOffset(ref int position, bool allowPositionInside)
	{
		if (TextChanges == null)
			return true;
		foreach (var change in TextChanges)
		{
			if (position >= change.Offset)
			{
				if (position == (change.Offset + change.RemovedLength) && allowPositionInside == false)
					continue;
				if (position < (change.Offset + change.RemovedLength))
					return false;
				position = position + (change.AddedLength - change.RemovedLength);
			}
		}
		return true;
	}
}
