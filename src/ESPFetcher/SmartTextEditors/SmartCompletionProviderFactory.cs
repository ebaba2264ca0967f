/*
 * Captures one text edit as the new text plus its change list, and remembers the typed character
 * when the edit inserted exactly one character.
 */
using System.Collections.Generic;
using System.Windows.Controls;

public class TextChangeInfo
{
	public readonly char TypedChar;
	readonly string NewText;
	readonly TextChange[] TextChanges;

	public TextChangeInfo(string newText, System.Collections.Generic.ICollection<TextChange> changes)
	{
		var arr = changes != null ? System.Linq.Enumerable.ToArray(changes) : null;
		// Only a single change adding one character counts; its removed length is not checked, so
		// typing over a selection also counts, while pasting "ab" (added 2) leaves TypedChar as
		// '\0'.
		if (arr != null && arr.Length == 1 && newText != null && arr[0].AddedLength == 1 && arr[0].Offset >= 0 && arr[0].Offset < newText.Length)
			TypedChar = newText[arr[0].Offset];

		NewText = newText;
		TextChanges = changes != null ? System.Linq.Enumerable.ToArray(changes) : null;
	}

	public override string ToString()
	{
		return $"{NewText} ({TextChanges?.Length} changes)";
	}

	/// <summary>
	/// Returns false when the position falls inside a removed range, otherwise shifts it by every
	/// change at or before it. Example: change at 5, removed 2, added 3 turns 10 into 11 and makes
	/// 6 fail; 7 is left as is when allowPositionInside is false.
	/// </summary>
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
