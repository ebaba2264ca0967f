/*
 * Splits one line of C-like source at a time into typed tokens. Each char is classified through a
 * 256-entry table and runs of one kind are merged, with extra rules for numbers, operators,
 * brackets, comments, literals and preprocessor lines. The caller passes a state by ref between
 * lines, so block comments, escaped literal line ends and raw strings resume on the next line. Raw
 * string delimiters are kept in slots on the instance and encoded in the state value, and
 * identifiers found in the macro dictionary become Macro tokens. Static helpers cover bracket
 * pairs, word ranges and plain run lengths.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

public class Tokenizer
{
	private readonly Dictionary<string, int> macros;
	public const int CharMask = 255;
	/// <summary>
	/// There are 201 slots, matching Reserved through MaxRawKind (212-12+1), and a state in that
	/// range names its slot. Slots are never cleared, so delimiters persist across calls on one
	/// instance.
	/// </summary>
	private readonly string[] rawStringDelimiters;
	protected TokenKind[] charClasses;
	protected const string OperatorChars = "!@#$%^&*,./~+-=:;|?";

	public Tokenizer(Dictionary<string, int> macros = null, TokenKind[] charClasses = null, bool supportRawStrings = false)
	{
		this.macros = macros ?? new Dictionary<string, int>();
		if (supportRawStrings)
			rawStringDelimiters = new string[201];
		this.charClasses = charClasses ?? BuildCharTable();
	}

	/// <summary>
	/// An identifier listed in macros becomes Macro when its flags are 0 or share a bit with
	/// macroMask. For example, flags 2 with mask 0 stays Identifier.
	/// </summary>
	private Token CreateToken(TokenKind kind, string text, int start, int end, int macroMask)
	{
		int flags;
		if (kind == TokenKind.Identifier && macros.TryGetValue(text.Substring(start, end - start), out flags))
		{
			if (flags == 0 || (flags & macroMask) != 0)
				kind = TokenKind.Macro;
		}
		return new Token() { Kind = kind, Start = start, End = end };
	}

	public static bool IsOpenBracket(char c)
	{
		return c == '(' || c == '<' || c == '{' || c == '[';
	}

	public static bool IsCloseBracket(char c)
	{
		return c == ')' || c == '>' || c == '}' || c == ']';
	}

	public Token[] Tokenize(string line, ref TokenKind state, int macroMask)
	{
		var result = new List<Token>();
		if (line == null)
			return result.ToArray();

		result.Capacity = line.Length / 2;

		// Only kinds that may span lines survive from the previous call. For example, an
		// Identifier left at the end of a line becomes Whitespace here.
		if (state != TokenKind.Whitespace && state != TokenKind.CharLiteral && state != TokenKind.StringLiteral && state != TokenKind.Comment)
		{
			if (state < TokenKind.Reserved || state > TokenKind.MaxRawKind)
				state = TokenKind.Whitespace;
		}

		// A line that resumes a literal or comment has already seen text, so a later '#' cannot
		// start a directive.
		bool seenNonWhitespace = state != TokenKind.Whitespace;
		int tokenStart = 0;
		bool forceSplit = false;
		bool escaped = false;
		bool expectIncludePath = false;
		bool expectDefineName = false;
		int directiveNameStart = -1;
		bool isNumber = false;
		bool isPragma = false;

		for (int pos = 0; pos < line.Length; pos++)
		{
			// Inside a raw string, everything up to the closing )delim" is skipped. With no
			// closing on this line, the rest becomes one token and state stays set for the next
			// line.
			if (rawStringDelimiters != null && state >= TokenKind.Reserved && state <= TokenKind.MaxRawKind)
			{
				string delimiter = rawStringDelimiters[(int)state - (int)TokenKind.Reserved];
				if (delimiter != null)
				{
					int close = line.IndexOf(")" + delimiter + "\"", pos);
					if (close == -1)
					{
						result.Add(CreateToken(state, line, tokenStart, line.Length, macroMask));
						return result.ToArray();
					}

					// Moves pos just past the closing quote: delimiter "xy" with ')' at 10 gives
					// 14.
					pos = close + delimiter.Length + 2;
					if (pos >= line.Length)
					{
						result.Add(CreateToken(state, line, tokenStart, line.Length, macroMask));
						state = TokenKind.Whitespace;
						return result.ToArray();
					}
				}
			}

			int advance = 0;
			bool singleChar = false;
			bool splitHere = false;
			char ch = line[pos];
			TokenKind kind = charClasses[ch & CharMask];

			// The directive context picks the kind of the next non-blank: a leading '#', the start
			// of an include path, or a name after define, ifdef, ifndef or undef.
			if (state == TokenKind.Whitespace)
			{
				if (!seenNonWhitespace && ch == '#')
				{
					kind = TokenKind.Directive;
					directiveNameStart = -1;
				}
				if (expectIncludePath && (ch == '<' || ch == '"'))
				{
					kind = TokenKind.IncludePath;
					singleChar = true;
				}
				if (expectDefineName && kind == TokenKind.Identifier)
					kind = TokenKind.DefineName;
			}

			// Any non-blank char ends these expectations, so only the first thing after the
			// directive name is marked.
			if (kind != TokenKind.Whitespace)
			{
				seenNonWhitespace = true;
				expectIncludePath = false;
				expectDefineName = false;
			}

			bool skipCommentCheck = false;
			switch (state)
			{
				// Blanks between '#' and the name, and the name's letters, all extend the
				// Directive token. The first other char ends the name and sets the expectation it
				// implies.
				case TokenKind.Directive:
					if (kind == TokenKind.Whitespace && directiveNameStart == -1)
						kind = state;
					else if (kind == TokenKind.Identifier)
					{
						kind = state;
						if (directiveNameStart == -1)
							directiveNameStart = pos;
					}
					else if (directiveNameStart != -1)
					{
						string directive = line.Substring(directiveNameStart, pos - directiveNameStart);
						if (directive == "include")
						{
							// advance -1 makes the loop revisit this char after the directive
							// token is closed, so it is classified again with the expectation set.
							advance = -1;
							expectIncludePath = true;
							skipCommentCheck = true;
						}
						else if (directive == "define" || directive == "ifdef" || directive == "ifndef" || directive == "undef")
						{
							advance = -1;
							expectDefineName = true;
							skipCommentCheck = true;
						}
						else if (directive == "pragma")
							isPragma = true;
					}
					break;

				case TokenKind.IncludePath:
					if (ch == '"' || ch == '>')
					{
						// pos++ together with advance -1 ends the token after the closing char and
						// resumes right after it. Literal and comment endings use the same
						// pairing.
						pos++;
						advance = -1;
						kind = TokenKind.Whitespace;
					}
					else
					{
						kind = state;
						// Separators become single tokens, so "<a/b.h>" gives "<", "a", "/",
						// "b.h>".
						if (ch == '/' || ch == '\\')
							singleChar = true;
					}
					break;

				case TokenKind.DefineName:
					if (kind == TokenKind.Identifier)
						kind = TokenKind.DefineName;
					break;

				case TokenKind.CharLiteral:
				case TokenKind.StringLiteral:
					// Only an unescaped quote of the literal's own kind closes it, so '"' inside a
					// char literal does not end it. escaped flips on each backslash, so a doubled
					// backslash leaves it false.
					if (!escaped && (ch == '\'' || ch == '"') && (ch == '\'') == (state == TokenKind.CharLiteral))
					{
						pos++;
						advance = -1;
						kind = TokenKind.Whitespace;
					}
					else
						kind = state;

					escaped = ch == '\\' && !escaped;
					skipCommentCheck = true;
					break;

				case TokenKind.Comment:
					if (ch == '*' && pos < line.Length - 1 && line[pos + 1] == '/')
					{
						pos += 2;
						advance = -1;
						kind = TokenKind.Whitespace;
					}
					else
						kind = state;
					skipCommentCheck = true;
					break;
			}

			if (!skipCommentCheck && ch == '/' && pos < line.Length - 1)
			{
				// A line comment takes the rest of the line. The token in progress is flushed
				// first and state is reset, since such comments never continue.
				if (line[pos + 1] == '/')
				{
					if (state != TokenKind.Comment && state != TokenKind.Whitespace && pos > tokenStart)
						result.Add(CreateToken(state, line, tokenStart, pos, macroMask));
					result.Add(new Token() { Start = pos, End = line.Length, Kind = TokenKind.Comment });
					state = TokenKind.Whitespace;
					return result.ToArray();
				}
				if (line[pos + 1] == '*')
				{
					kind = TokenKind.Comment;
					advance++;
				}
			}

			switch (kind)
			{
				case TokenKind.Bracket:
					// Keeps "->" as one operator. A '<' or '>' becomes an operator when a run of
					// the same char leads to '=', as in "<=" or ">>=".
					if (ch == '>' && state == TokenKind.Operator && pos > 0 && line[pos - 1] == '-')
						kind = TokenKind.Operator;
					else if ((ch == '<' || ch == '>') && IsFollowedByAssignment(line, pos))
						kind = TokenKind.Operator;
					else
						singleChar = true;
					break;

				case TokenKind.Operator:
					// ',' ';' and '*' stand alone unless the '*' is in "*=". '.' and an exponent
					// sign stay inside a number such as "1.5e-3". '-', '!', '~', '&', '*' or '.'
					// after a different operator char split off, so "=-" gives "=" and "-". Any
					// run splits after three chars.
					if (ch == ',' || ch == ';' || (ch == '*' && !(pos < line.Length - 1 && line[pos + 1] == '=')))
						singleChar = true;
					else if (ch == '.' && state == TokenKind.Identifier && isNumber)
						kind = TokenKind.Identifier;
					else if ((ch == '-' || ch == '+') && state == TokenKind.Identifier && pos > 0 && isNumber && (line[pos - 1] == 'e' || line[pos - 1] == 'E'))
						kind = state;
					else if (pos != tokenStart && (ch == '-' || ch == '!' || ch == '~' || ch == '&' || ch == '*' || ch == '.') && ch != line[tokenStart])
						splitHere = true;
					else if (pos - tokenStart >= 3)
						splitHere = true;
					break;

				case TokenKind.CharLiteral:
					// An apostrophe inside a number stays in it, as in 1'000.
					if (state == TokenKind.Identifier && isNumber)
						kind = state;
					break;
			}

			// A token ends on a change of kind or a forced split. forceSplit carries a single-char
			// token's end over to the next char.
			if (kind != state || singleChar || forceSplit || splitHere)
			{
				if (isPragma && state == TokenKind.Identifier)
				{
					state = TokenKind.Macro;
					isPragma = false;
				}

				// A lone 'R' token followed by '"' opens a raw string. The text up to the next '('
				// is its delimiter, stored in the first free slot or matched to an equal one. The
				// R token is not emitted, so the raw token starts at 'R'. For R"x(ab)x", pos lands
				// on '(' and scanning resumes after it. When every slot holds another delimiter,
				// the text tokenizes as a normal string.
				if (rawStringDelimiters != null && state != TokenKind.StringLiteral && kind == TokenKind.StringLiteral && tokenStart == pos - 1 && pos > 0 && line[tokenStart] == 'R')
				{
					int open = line.IndexOf('(', pos);
					if (open > 0)
					{
						string delimiter = line.Substring(pos + 1, open - pos - 1);
						int slot = -1;
						for (int i = 0; i < rawStringDelimiters.Length; i++)
						{
							if (rawStringDelimiters[i] == null)
							{
								rawStringDelimiters[i] = delimiter;
								slot = i;
								break;
							}
							if (rawStringDelimiters[i] == delimiter)
							{
								slot = i;
								break;
							}
						}

						if (slot >= 0)
						{
							state = (TokenKind)((int)TokenKind.Reserved + slot);
							pos += delimiter.Length + 1;
							continue;
						}
					}
				}

				if (state != TokenKind.Whitespace)
					result.Add(CreateToken(state, line, tokenStart, pos, macroMask));

				state = kind;
				tokenStart = pos;
				forceSplit = singleChar;
				escaped = false;
				// isNumber marks identifiers that start with a digit, which enables the number
				// rules above.
				if (kind == TokenKind.Identifier)
					isNumber = ch >= '0' && ch <= '9';
			}

			pos += advance;
		}

		if (state != TokenKind.Whitespace)
		{
			if (isPragma && state == TokenKind.Identifier)
				state = TokenKind.Macro;
			result.Add(CreateToken(state, line, tokenStart, line.Length, macroMask));
		}

		// A literal still open at line end is closed here, unless the line ends with an escaping
		// backslash.
		if ((state == TokenKind.CharLiteral || state == TokenKind.StringLiteral) && !escaped)
			state = TokenKind.Whitespace;

		return result.ToArray();
	}

	/// <summary>
	/// True when pos is followed by more of the same char and then '='.
	/// </summary>
	private static bool IsFollowedByAssignment(string text, int pos)
	{
		for (int i = pos + 1; i < text.Length; i++)
		{
			if (text[i] == '=')
				return true;
			if (text[i] != text[pos])
				return false;
		}
		return false;
	}

	/// <summary>
	/// Non-bracket chars map to '\0'.
	/// </summary>
	public static char GetMatchingBracket(char c)
	{
		switch (c)
		{
			case '(':
				return ')';
			case ')':
				return '(';
			case '[':
				return ']';
			case ']':
				return '[';
			case '{':
				return '}';
			case '}':
				return '{';
			case '<':
				return '>';
			case '>':
				return '<';
			default:
				return '\0';
		}
	}

	public static bool IsMatchingBracket(char c, char other)
	{
		return c == GetMatchingBracket(other);
	}

	public static bool IsIdentifierChar(char c)
	{
		return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_';
	}

	/// <summary>
	/// Bytes not listed default to Identifier, including backslash. Tokenize indexes the table with
	/// ch &amp; CharMask, so U+0120 reads entry 0x20, a space.
	/// </summary>
	public static TokenKind[] BuildCharTable()
	{
		var table = new TokenKind[256];
		for (int i = 0; i < table.Length; i++)
			table[i] = TokenKind.Identifier;

		table[' '] = TokenKind.Whitespace;
		table['\t'] = TokenKind.Whitespace;
		table['\r'] = TokenKind.Whitespace;
		table['\n'] = TokenKind.Whitespace;

		foreach (char c in OperatorChars)
			table[c] = TokenKind.Operator;

		foreach (char c in "()[]{}<>")
			table[c] = TokenKind.Bracket;

		table['"'] = TokenKind.StringLiteral;
		table['\''] = TokenKind.CharLiteral;
		return table;
	}

	public static bool IsOperatorChar(char c)
	{
		return OperatorChars.IndexOf(c) >= 0;
	}

	public static bool IsAngleBracket(char c)
	{
		return c == '<' || c == '>';
	}

	/// <summary>
	/// Counts a plain run without Tokenize's splitting rules: identifier chars, operator chars, or
	/// one bracket. It returns 0 for anything else, for null text and for a start past the end.
	/// </summary>
	public static int ScanTokenLength(string text, int start)
	{
		if (text == null || start >= text.Length)
			return 0;

		char c = text[start];
		if (IsIdentifierChar(c))
		{
			int end = start + 1;
			while (end < text.Length && IsIdentifierChar(text[end]))
				end++;
			return end - start;
		}

		if (IsOperatorChar(c))
		{
			int end = start + 1;
			while (end < text.Length && IsOperatorChar(text[end]))
				end++;
			return end - start;
		}

		if (IsOpenBracket(c) || IsCloseBracket(c))
			return 1;

		return 0;
	}

	/// <summary>
	/// In default mode, a position just after a word still selects it: "foo bar" at offset 3 gives
	/// 0..3. In other modes, a non-word position yields an empty range.
	/// </summary>
	public static TextRange2 GetWordRange(string text, SourceCoordinates position, ConnectionState mode)
	{
		int offset = position.CharOffset;
		if (offset < 0 || offset > text.Length)
			return position.ToEmptyRange();

		if (offset == text.Length || !IsIdentifierChar(text[offset]))
		{
			if (mode == default(ConnectionState) && offset > 0 && IsIdentifierChar(text[offset - 1]))
				offset--;
			else
				return position.ToEmptyRange();
		}

		while (offset > 0 && IsIdentifierChar(text[offset - 1]))
			offset--;

		int end = offset;
		while (end < text.Length && IsIdentifierChar(text[end]))
			end++;

		return TextRange2.FromLine(position.Line, offset, end);
	}

	public struct Token
	{
		public TokenKind Kind;
		public int Start;
		public int End;

		public int Length
		{
			get { return End - Start; }
		}

		public string GetText(string text)
		{
			// Returns null for an invalid range. An empty token at the very end of text also gives
			// null, since Start must be below text.Length.
			if (Start >= 0 && End >= 0 && Start < text.Length && End <= text.Length && End >= Start)
				return text.Substring(Start, End - Start);
			return null;
		}

		/// <summary>
		/// An odd count of trailing backslashes means the last one escapes the newline: one or
		/// three continue the line, two do not.
		/// </summary>
		public bool IsLineContinued(string text)
		{
			if (Length == 0)
				return false;

			string tokenText = GetText(text);
			int backslashes = 0;
			for (int i = tokenText.Length - 1; i >= 0; i--)
			{
				if (tokenText[i] != '\\')
					break;
				backslashes++;
			}
			return backslashes % 2 == 1;
		}
	}

	public enum TokenKind
	{
		None = 0,
		Whitespace = 1,
		Identifier = 2,
		Operator = 3,
		Bracket = 4,
		Macro = 5,
		CharLiteral = 6,
		StringLiteral = 7,
		IncludePath = 8,
		Directive = 9,
		DefineName = 10,
		Comment = 11,
		/// <summary>
		/// Reserved through MaxRawKind are not char kinds. State values in this range name raw
		/// string slots.
		/// </summary>
		Reserved = 12,
		MaxRawKind = 212,
	}
}
