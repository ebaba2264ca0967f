/*
 * Splits byte chunks into text lines, holding unterminated text in PartialLine until a later call
 * ends it.
 */
using System.Collections.Generic;

public class LineReader
{
	private bool _lastWasCarriageReturn;
	private Utf8ChunkDecoder _decoder = new Utf8ChunkDecoder();
	private string _buffer = "";

	public string PartialLine => _buffer;

	public IEnumerable<string> Feed(byte[] data, int offset, int count)
	{
		List<string> lines = new List<string>();
		_buffer += _decoder.Decode(data, offset, count);
		int start = 0;
		while (true)
		{
			int end = _buffer.IndexOfAny(new[] { '\r', '\n' }, start);
			if (end == -1)
				break;

			bool previousWasCarriageReturn = _lastWasCarriageReturn;
			_lastWasCarriageReturn = _buffer[end] == '\r';
			// Skips the empty line between the \r and \n of a CRLF pair, even across calls, so
			// "a\r\nb\n" gives "a" and "b".
			if (!previousWasCarriageReturn || end != start || _buffer[end] != '\n')
				lines.Add(_buffer.Substring(start, end - start));
			start = end + 1;
		}

		if (start != 0)
			_buffer = _buffer.Substring(start);
		return lines;
	}
}
