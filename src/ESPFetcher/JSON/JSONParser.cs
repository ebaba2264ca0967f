/*
 * Turns JSON text into a JsonNode tree and quotes or unquotes JSON strings. Parse(string)
 * tokenizes once, then one enumerator is advanced in turn by this Parse and the object and array
 * parsers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

public static class JsonText
{
	/// <summary>
	/// A bare word is tried as an unsigned integer if it starts with a digit, then true/false/null,
	/// then a double, and otherwise kept as a string: "1.5" fails the integer test and becomes a
	/// double.
	/// </summary>
	internal static JsonNode Parse(IEnumerator<Tokenizer.Token> t, string json)
	{
		if (t.Current.Kind == Tokenizer.TokenKind.Bracket && json[t.Current.Start] == '{')
		{
			return JsonNode.JsonObject.ParseObject(t, json);
		}
		if (t.Current.Kind == Tokenizer.TokenKind.Bracket && json[t.Current.Start] == '[')
		{
			return JsonNode.JsonArray.ParseArray(t, json);
		}
		JsonNode Result;
		if (t.Current.Kind == Tokenizer.TokenKind.StringLiteral)
		{
			Result = new JsonNode.JsonString { Value = Unquote(json.Substring(t.Current.Start, t.Current.Length)) };
		}
		else if (t.Current.Kind == Tokenizer.TokenKind.Identifier)
		{
			string text = json.Substring(t.Current.Start, t.Current.Length);
			ulong value;
			if (char.IsDigit(text[0]) && TryParseUnsignedLong(text, out value))
			{
				Result = new JsonNode.JsonInteger { Value = (long)value };
			}
			else if (text == "true" || text == "false")
			{
				Result = new JsonNode.JsonBoolean { Value = text == "true" };
			}
			else if (text == "null")
			{
				Result = new JsonNode.JsonNull();
			}
			else
			{
				double num;
				if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out num))
				{
					Result = new JsonNode.JsonDouble { Value = num };
				}
				else
				{
					Result = new JsonNode.JsonString { Value = text };
				}
			}
		}
		else
		{
			// "-3" parses 3, then stores -3; negating a non-number throws. This branch returns
			// early because the recursive Parse already advanced t.
			if (t.Current.Kind == Tokenizer.TokenKind.Operator && json[t.Current.Start] == '-')
			{
				t.MoveNext();
				Result = Parse(t, json);
				JsonNode.JsonInteger jsonnumber = Result as JsonNode.JsonInteger;
				if (jsonnumber != null)
					jsonnumber.Value = -jsonnumber.Value;
				else
				{
					JsonNode.JsonDouble jsonfloat = Result as JsonNode.JsonDouble;
					if (jsonfloat != null)
						jsonfloat.Value = -jsonfloat.Value;
					else
						throw new ValidationException("Cannot negate " + Result);
				}
				return Result;
			}
			throw new ValidationException("Unexpected JSON element: " + json.Substring(t.Current.Start, t.Current.Length) + " at position " + t.Current.Start);
		}
		t.MoveNext();
		return Result;
	}

	public static string Unquote(string text)
	{
		// Only text quoted at both ends is changed: the quotes are removed and backslash escapes
		// decoded by Regex.Unescape.
		if (string.IsNullOrEmpty(text) || text[0] != '"' || text[text.Length - 1] != '"')
			return text;
		return Regex.Unescape(text.Substring(1, text.Length - 2));
	}

	/// <summary>
	/// Escapes a string for JSON and surrounds it with quotes.
	/// </summary>
	public static string Quote(string text)
	{
		StringBuilder mb = new StringBuilder();
		mb.Capacity = text.Length + 9;
		mb.Append("\"");
		foreach (char c in text)
			switch (c)
			{
				case '\b':
					mb.Append("\\b"); break;
				case '\f':
					mb.Append("\\f"); break;
				case '\n':
					mb.Append("\\n"); break;
				case '\r':
					mb.Append("\\r"); break;
				case '\t':
					mb.Append("\\t"); break;
				case '"':
					mb.Append("\\\"");
					break;
				case '\\':
					mb.Append("\\\\");
					break;
				default:
					mb.Append(c); break;
			}
		mb.Append("\"");
		return mb.ToString();
	}

	public static bool TryParseUnsignedLong(string s, out ulong value)
	{
		if (s == null)
		{
			value = 0;
			return false;
		}
		// Only text before the first space counts, so "12 kb" yields 12; a lowercase 0x prefix
		// selects hex, "0xff" giving 255.
		var space = s.IndexOf(' ');
		if (space != -1)
			s = s.Substring(0, space);
		if (s.StartsWith("0x"))
			return ulong.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, null, out value);

		return ulong.TryParse(s, out value);
	}

	public static JsonNode Parse(string json)
	{
		var st = Tokenizer.TokenKind.Whitespace;
		// Replacements keep the length, so token offsets still index the original json used below.
		var tokens = new Tokenizer(null, null, false).Tokenize(json.Replace('\n', ' ').Replace('\r', ' '), ref st, 0);
		if (tokens == null)
			return null;
		using (var t = ((IEnumerable<Tokenizer.Token>)tokens).GetEnumerator())
		{
			// Positions t on the first token; tokens after the first complete value are not read.
			t.MoveNext();
			return Parse(t, json);
		}
	}
}
