using System.Text;

/// <summary>
/// Processes common escape sequences used on Unix
/// </summary>
public static class EscapeSequenceParser
{
	public static class AsciiControl
	{
		public const char Escape = '\x1B'; //aka ESC
		public const char Bell = '\x7';
	}


	/// <summary>
	/// Strips all console escape sequences found in the string (e.g. CLS directive, etc). Works with .NET strings (Unicode), and only handles the escape sequences that can be found in output text.
	/// </summary>
	/// <param name="text">The text to strip control codes from</param>
	/// <returns>The resulting string</returns>
	public static string RemoveEscapeSequences(string text)
	{
		// When there is no ESC, the same string instance comes back without copying. A null text
		// throws.
		int index = text.IndexOf(AsciiControl.Escape);
		if (index == -1)
			return text;
		StringBuilder sb = new StringBuilder();
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] != AsciiControl.Escape)
				sb.Append(text[i]);
			else if(i != text.Length-1)
			{
				// The loop's i++ supplies the final character, hence the -1. A lone ESC at the
				// very end is dropped without any lookahead.
				i += GetControlSequenceLengthStartingAt(text, i) - 1;
			}
		}
		return sb.ToString();
	}

	#region Locating escape sequences

	public static int FindCsiTerminator(string s, int start)
	{
		for (int i = start; i < s.Length; i++)
		{
			char ch = s[i];
			// The CSI final byte lies in '@'..'~'. Parameter and intermediate bytes fall below
			// that range and are passed over.
			if (ch >= '@' && ch <= '~')
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Returns index of the sequence terminator in case of successful parsing, -1 otherwise
	/// </summary>
	public static int FindOscTerminator(string s, int start, out int aggregateChars)
	{
		aggregateChars = 0;
		for (int i = start; i < s.Length; i++)
		{
			char ch = s[i];

			if (ch == AsciiControl.Bell)
			{
				aggregateChars = i - start + 1;
				return i;
			}
			else if (i < s.Length - 1 && ch == AsciiControl.Escape && s[i + 1] == '\\')
			{
				// The ST terminator is two characters, ESC '\', but the index of the ESC is
				// returned.
				aggregateChars = i - start + 2;
				return i;
			}
		}
		return -1;
	}

	#endregion

	static int GetControlSequenceLengthStartingAt(string s, int start)
	{
		int endPos;
		switch (s[start + 1])
		{
		 case '[':
			 endPos = FindCsiTerminator(s, start+2);
			 // An unterminated sequence drops only ESC and '['. The text after them is kept.
			 if (endPos == -1)
				 return 2;
			 else
				 return endPos - start + 1;
		 case ']':
			 int actual;
			 // The search starts at ']', so actual already counts it, and +1 adds the ESC. For
			 // "\x1B]0;t\x07" actual is 5, giving a length of 6.
			 endPos = FindOscTerminator(s, start+1, out actual);
			 if (endPos == -1)
				 return 2;
			 else
				 return actual + 1;
		 case ' ':
		 case '#':
		 case '%':
		 case '(':
		 case ')':
		 case '*':
		 case '+':
			 // These introducers take one more character, as in ESC ( B.
			 return 3;
		 case '7':
		 case '8':
		 case '=':
		 case '>':
		 case 'D':
		 case 'E':
		 case 'F':
		 case 'G':
		 case 'H':
		 case 'M':
		 case 'c':
			 return 2;
		}
		return 2;
	}
}
