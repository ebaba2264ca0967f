/*
 * Keeps an in-memory list of text lines, each with a color or a brush, behind a lock on the list
 * itself, and raises Changed after every add or clear. Readers from CreateReader each keep their
 * own position and pull only entries appended since their last ReadNew. A clear counter lets a
 * reader notice that the list was reset and start again from the first entry. The text can also be
 * joined into one string, copied into a caller's list or put on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

public class TextLog
{
	List<LogEntry> _Lines = new List<LogEntry>();
	/// <summary>
	/// Incremented on every Clear, under the lock, so a reader can detect a reset even when the
	/// list has grown again since.
	/// </summary>
	int _ClearCount;
	public TextLog() { }

	public int Count => _Lines.Count;		
	/// <summary>
	/// Changed is raised after the lock is released.
	/// </summary>
	public void AddWithColor (string text, Color color = default(Color))
	{
		lock (_Lines)
			_Lines.Add(new LogEntry { Text = text, Color = color });
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		lock (_Lines)
			foreach (var l in _Lines)
				sb.AppendLine(l.Text);
		return sb.ToString();
	}

	public void CopyTextTo(List<string> lines)
	{
		lock (_Lines)
			foreach (var l in _Lines)
				lines.Add(l.Text);
	}

	public void AddWithBrush(string text, SolidColorBrush brush)
	{
		lock (_Lines)
			_Lines.Add(new LogEntry { Text = text, Brush = brush });
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public void Clear()
	{
		lock (_Lines)
		{
			_Lines.Clear();
			_ClearCount++;
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public LogReader CreateReader()
	{
		return new LogReader(this);
	}

	public class LogReader
	{
		TextLog _Buffer;
		int _LastProcessedFeedID;
		int _LastClearCount;

		public LogReader(TextLog buffer)
		{
			_Buffer = buffer;
		}

		/// <summary>
		/// Example: a reader at 3 with 5 entries gets entries 3 and 4 and moves to 5; after a Clear
		/// and two adds the counts differ, so it restarts at 0 and gets both.
		/// </summary>
		public LogEntry[] ReadNew()
		{
			lock (_Buffer._Lines)
			{
				if (_LastClearCount != _Buffer._ClearCount)
				{
					_LastClearCount = _Buffer._ClearCount;
					_LastProcessedFeedID = 0;
				}
				var result = _Buffer._Lines.Skip(_LastProcessedFeedID).ToArray();
				_LastProcessedFeedID = _Buffer._Lines.Count;
				return result;
			}
		}
	}

	public bool IsEmpty()
	{
		lock (_Lines)
			return _Lines.Count == 0;
	}

	/// <summary>
	/// Out-of-range indices end the loop instead of throwing: start 3, count 10 over 5 entries
	/// gives entries 3 and 4, and a negative start gives an empty list.
	/// </summary>
	public List<LogEntry> GetRange(int start, int count)
	{
		List<LogEntry> result = new List<LogEntry>();
		lock (_Lines)
			for (int i = start; i < start + count; i++)
			{
				if (i < 0 || i >= _Lines.Count)
					break;
				result.Add(_Lines[i]);
			}
		return result;
	}

	public void CopyToClipboard()
	{
		StringBuilder sb = new StringBuilder();
		lock (_Lines)
			foreach (var l in _Lines)
				sb.AppendLine(l.Text);
		try
		{
			Clipboard.SetText(sb.ToString());
		}
		catch (Exception ex)
		{
			// A clipboard failure is shown to the user instead of propagating.
			MessageBox.Show(ex.Message, "Failed to update Clipboard", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	public struct LogEntry
	{
		public string Text;
		public Color Color;
		public SolidColorBrush Brush;
	}

	public event EventHandler Changed;
}
