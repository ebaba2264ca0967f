/*
 * SubLineList maps segment indexes to line numbers for a line that may be split into several
 * sub-lines.
 */
using System.Collections.Generic;
using MeldeTia.Tools;

public struct SubLineList
{
	private readonly int _BaseLine;
	private readonly int[] _MultilineInfo;
	public int SubLineCount => _MultilineInfo?.Length ?? 1;

	public int GetSubLine(int segment) => _MultilineInfo == null ? _BaseLine : _MultilineInfo.TryGet2(segment) ?? _BaseLine;

	/// <summary>
	/// With a list, its first entry becomes the fallback line and the original baseLine is appended
	/// as the last sub-line; for example, baseLine 10 and [3, 4] give [3, 4, 10], three sub-lines.
	/// An empty list throws.
	/// </summary>
	public SubLineList(int baseLine, List<int> multilineInfo)
	{
		_MultilineInfo = null;
		if (multilineInfo == null)
			_BaseLine = baseLine;
		else
		{
			_BaseLine = multilineInfo[0];
			_MultilineInfo = new int[multilineInfo.Count + 1];
			for (int i = 0; i < multilineInfo.Count; i++)
				_MultilineInfo[i] = multilineInfo[i];
			_MultilineInfo[multilineInfo.Count] = baseLine;
		}
	}

	public override string ToString() => $"(#{SubLineCount}) sub-lines";
}
