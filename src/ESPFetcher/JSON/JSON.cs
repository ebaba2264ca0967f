/*
 * Holds an in-memory JSON tree: the abstract JsonNode with nested object, array, string, integer,
 * double, boolean and null nodes. Text becomes nodes through ParseObject and ParseArray.
 * JsonText.Parse calls them with a shared token enumerator, and each leaves it on the token after
 * the value it read. ToJsonString writes a tree back by walking WriteTo with one JsonWriter and an
 * Indent level. JsonPath splits paths such as "a.b[2]" into segments, and SelectPath and Set
 * resolve them one step at a time through the GetChild and SetChild overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;

/// <summary>
/// Base class for all JSON objects.
/// </summary>
public abstract class JsonNode
{
	/// <summary>
	/// Each node appends its own text; containers pass indent.Next() to children so nested lines
	/// are padded one level deeper.
	/// </summary>
	protected abstract void WriteTo(JsonWriter dest, Indent indent);

	/// <summary>
	/// Clones the current object.
	/// </summary>
	public virtual JsonNode Clone()
	{
		// Shallow copy: reference fields such as a JsonArray's Items array are shared with the
		// original.
		return (JsonNode)MemberwiseClone();
	}

	public string ToJsonString(JsonFormat options = JsonFormat.None)
	{
		var sb = new JsonWriter(options);
		WriteTo(sb, new Indent());
		return sb.ToString();
	}

	/// <summary>
	/// Finds a nested object using a path (e.g. "arr[3].name.first").
	/// </summary>
	public JsonNode SelectPath(string path)
	{
		// Walks one segment at a time. An empty path returns this node, and the first segment that
		// finds nothing makes the result null.
		var obj = this;
		foreach (var name in JsonPath.ParseSegments(path))
		{
			obj = obj.GetChild(name);
			if (obj == null)
			{
				break;
			}
		}
		return obj;
	}

	/// <summary>
	/// Creates nested objects as needed so that the specified path leads to the given value.
	/// </summary>
	public void Set(string path, string value)
	{
		Set(path, new JsonString() { Value = value });
	}

	/// <summary>
	/// Creates nested objects as needed so that the specified path leads to the given value.
	/// </summary>
	public void Set(string path, bool value)
	{
		Set(path, new JsonBoolean() { Value = value });
	}

	/// <summary>
	/// Creates nested objects as needed so that the specified path leads to the given value.
	/// </summary>
	public void Set(string path, long value)
	{
		Set(path, new JsonInteger() { Value = value });
	}

	/// <summary>
	/// Creates nested objects as needed so that the specified path leads to the given value.
	/// </summary>
	public void Set(string path, JsonNode value)
	{
		// The whole path is parsed before any node is touched, so a malformed segment throws
		// before anything is created.
		var items = JsonPath.ParseSegments(path).ToArray();
		if (items.Length == 0)
			throw new Exception("No path components provided");
		var cur = this;
		// Every segment but the last is walked. A missing child is created as an array when the
		// following segment is an index and as an object otherwise. Example: Set("a[0].b", v) on
		// an empty object puts a JsonArray under "a". If index 0 is not found, a new JsonObject is
		// appended, since 0 equals the count, and v goes under "b". An existing scalar on the path
		// is not replaced; SetChild on it throws.
		for (int n = 0; n < items.Length - 1; n++)
		{
			var item = items[n];
			var nextItem = items[n + 1];
			var next = cur.GetChild(item);
			if (next == null)
			{
				if (nextItem.Kind == JsonPath.PathSegment2.PathSegmentKind.Index)
					next = new JsonArray();
				else
					next = new JsonObject();
				cur.SetChild(item, next);
			}
			cur = next;
		}
		// Replaces any existing value at the last segment.
		cur.SetChild(items[items.Length - 1], value);
	}

	protected virtual void SetChild(JsonPath.PathSegment2 item, JsonNode value)
	{
		throw new Exception("Setting value by path component is not supported for this type");
	}

	protected virtual JsonNode GetChild(JsonPath.PathSegment2 item)
	{
		return null;
	}

	protected JsonNode()
	{
	}

	public class JsonObject : JsonNode
	{
		/// <summary>
		/// Never null after construction; a dictionary passed in is stored as is, not copied.
		/// </summary>
		public readonly Dictionary<string, JsonNode> Entries;

		public JsonObject() : this(null)
		{
		}

		public JsonObject(Dictionary<string, JsonNode> content)
		{
			Entries = content ?? new Dictionary<string, JsonNode>();
		}

		public override JsonNode Clone()
		{
			// New dictionary, same entries; child nodes are shared, not cloned.
			return new JsonObject(new Dictionary<string, JsonNode>(Entries));
		}

		protected override JsonNode GetChild(JsonPath.PathSegment2 item)
		{
			if (item.Kind != JsonPath.PathSegment2.PathSegmentKind.Key)
			{
				return null;
			}
			return GetValue(item.Key);
		}

		protected override void SetChild(JsonPath.PathSegment2 item, JsonNode value)
		{
			if (item.Kind == JsonPath.PathSegment2.PathSegmentKind.Key)
			{
				Entries[item.Key] = value;
				return;
			}
			throw new Exception("Dictionaries do not support indexed access");
		}

		/// <summary>
		/// Expects t on the '{' token, and json must be the text the token offsets refer to.
		/// Duplicate keys keep the last value. {"a":1,} is accepted, and input ending right after
		/// '{' or a comma returns the entries read so far. On return t sits after the closing '}'.
		/// </summary>
		internal static JsonObject ParseObject(IEnumerator<Tokenizer.Token> t, string json)
		{
			if (t.Current.Kind != Tokenizer.TokenKind.Bracket || json[t.Current.Start] != '{')
			{
				throw new ValidationException("JSON object does not start with '{' at offset " + t.Current.Start);
			}
			var content = new Dictionary<string, JsonNode>();
			if (!t.MoveNext())
			{
				return new JsonObject(content);
			}
			while (true)
			{
				if (t.Current.Kind == Tokenizer.TokenKind.Bracket && json[t.Current.Start] == '}')
				{
					t.MoveNext();
					return new JsonObject(content);
				}
				if (t.Current.Kind != Tokenizer.TokenKind.StringLiteral)
				{
					throw new ValidationException("Expected a string within a JSON list at offset " + t.Current.Start);
				}
				string key = JsonText.Unquote(json.Substring(t.Current.Start, t.Current.Length));
				if (!t.MoveNext() || t.Current.Kind != Tokenizer.TokenKind.Operator || json[t.Current.Start] != ':')
				{
					throw new ValidationException("Expected a ':' within a JSON list at offset " + t.Current.Start);
				}
				if (!t.MoveNext())
				{
					throw new ValidationException("Unexpected end of JSON stream at offset " + t.Current.Start);
				}
				// Leaves t on the token after the value, which must be ',' or '}'.
				JsonNode value = JsonText.Parse(t, json);
				content[key] = value;
				if (t.Current.Kind == Tokenizer.TokenKind.Operator && json[t.Current.Start] == ',')
				{
					if (!t.MoveNext())
					{
						return new JsonObject(content);
					}
					continue;
				}
				if (t.Current.Kind == Tokenizer.TokenKind.Bracket && json[t.Current.Start] == '}')
				{
					t.MoveNext();
					return new JsonObject(content);
				}
				throw new ValidationException("Expected ',' or '}' within a JSON list at offset " + t.Current.Start);
			}
		}

		/// <summary>
		/// Returns an existing entry only if it is a T and throws for any other node type; a
		/// missing name gets a new empty T stored and returned.
		/// </summary>
		public T GetOrCreate<T>(string name) where T : JsonNode, new()
		{
			JsonNode jsonobject;
			if (Entries.TryGetValue(name, out jsonobject))
			{
				T result = jsonobject as T;
				if (result == null)
				{
					throw new Exception(name + " is not a " + typeof(T).Name);
				}
				return result;
			}
			T t = new T();
			Entries[name] = t;
			return t;
		}

		/// <summary>
		/// A null name or missing key gives null instead of throwing.
		/// </summary>
		public JsonNode GetValue(string name)
		{
			if (name == null)
			{
				return null;
			}
			JsonNode result;
			if (Entries.TryGetValue(name, out result))
				return result;
			return null;
		}

		/// <summary>
		/// Entries are separated by ',' plus a newline, with none after the last. One entry a=1 at
		/// level 0 writes "{\n  \"a\": 1\n}", or {"a":1} when compact. An empty object writes {}
		/// compact, otherwise '{', a line of two spaces, '}'.
		/// </summary>
		protected override void WriteTo(JsonWriter dest, Indent indent)
		{
			dest.Write("{", indent);
			var innerIndent = indent.Next();
			dest.WriteNewLine(innerIndent);
			KeyValuePair<string, JsonNode>[] array = Entries?.ToArray() ?? new KeyValuePair<string, JsonNode>[0];
			if (array.Length != 0)
			{
				for (int i = 0; i < array.Length; i++)
				{
					dest.Write(JsonText.Quote(array[i].Key), innerIndent);
					dest.Write(":", innerIndent);
					dest.WriteSpace(innerIndent);
					array[i].Value.WriteTo(dest, innerIndent);
					if (i != array.Length - 1)
					{
						dest.Write(",", innerIndent);
						dest.WriteNewLine(innerIndent);
					}
				}
			}
			dest.WriteNewLine(indent);
			dest.Write("}", indent);
		}

		/// <summary>
		/// With recursive set, options is split on ';' and each part is handled alone. Otherwise
		/// the value text is parsed as JSON and stored at the key, read as a path. Example:
		/// "a.b=1;c=true" stores integer 1 at a.b and boolean true at c.
		/// </summary>
		public void AddFromQueryString(string options, bool recursive)
		{
			if (DataExtensions.IsNullOrEmpty(options))
			{
				return;
			}
			if (recursive)
			{
				foreach (string text in options.Split(new[] { ';' }))
				{
					AddFromQueryString(text, false);
				}
				return;
			}
			var pair = StringTools.SplitKeyValueTrimmed(options, '=', null, null);
			// A part that yields no key is skipped without error.
			if (pair.Key == null)
			{
				return;
			}
			JsonNode value = JsonText.Parse(pair.Value);
			Set(pair.Key, value);
		}
	}

	protected struct Indent
	{
		public readonly int Level;
		public Indent(int amount)
		{
			Level = amount;
		}
		public Indent Next()
		{
			return new Indent(Level + 1);
		}
	}

	/// <summary>
	/// The Compact flag suppresses newlines, indentation and the space after ':'; Write appends
	/// text as is.
	/// </summary>
	protected class JsonWriter
	{
		JsonFormat m_Options;
		StringBuilder m_Building = new StringBuilder();
		public JsonWriter(JsonFormat options)
		{
			m_Options = options;
		}

		public override string ToString()
		{
			return m_Building.ToString();
		}

		public void Write(string text, Indent indent)
		{
			m_Building.Append(text);
		}

		internal void WriteNewLine(Indent indent)
		{
			if ((m_Options & JsonFormat.Compact) == 0)
			{
				m_Building.Append("\n");
				// Two spaces per level, e.g. level 3 pads six spaces.
				m_Building.Append(new string(' ', indent.Level * 2));
			}
		}

		internal void WriteSpace(Indent indent)
		{
			if ((m_Options & JsonFormat.Compact) == 0)
			{
				m_Building.Append(" ");
			}
		}
	}

	protected static class JsonPath
	{
		/// <summary>
		/// Lazy, so errors surface only while the result is enumerated. Searching from start + 1
		/// keeps the delimiter at start inside the current piece. "arr[3].name" gives "arr", "[3]"
		/// and ".name", read as key arr, index 3 and key name once the leading '.' is trimmed.
		/// </summary>
		public static IEnumerable<PathSegment2> ParseSegments(string path)
		{
			int start = 0;
			while (start < path.Length)
			{
				int end = path.IndexOfAny(new[] { '.', '[' }, start + 1);
				if (end == -1)
					end = path.Length;
				var str = path.Substring(start, end - start);
				if (str.Length > 0 && str[0] == '[')
				{
					// The first ']' must be the last character, so "[3]x" throws; a non-numeric
					// index makes int.Parse throw.
					if (str.IndexOf(']') != str.Length - 1)
						throw new Exception("Unexpected JSON path: " + path);
					var idx = int.Parse(str.Substring(1, str.Length - 2));
					yield return new PathSegment2(idx);
				}
				else
					yield return new PathSegment2(str.TrimStart('.'));
				start = end;
			}
		}

		/// <summary>
		/// Key is null for index segments; Index is 0 for key segments.
		/// </summary>
		public struct PathSegment2
		{
			public readonly PathSegmentKind Kind;
			public readonly string Key;
			public readonly int Index;

			public PathSegment2(string name)
			{
				Kind = PathSegmentKind.Key;
				Key = name;
				Index = 0;
			}

			public PathSegment2(int index)
			{
				Kind = PathSegmentKind.Index;
				Key = null;
				Index = index;
			}

			public enum PathSegmentKind
			{
				Key = 0,
				Index = 1
			}
		}
	}

	/// <summary>
	/// JSON string.
	/// </summary>
	public class JsonString : JsonNode
	{
		/// <summary>
		/// The raw string (not quoted).
		/// </summary>
		public string Value;

		/// <summary>
		/// Returns the raw string value (not quoted).
		/// </summary>
		public override string ToString()
		{
			return Value;
		}

		protected override void WriteTo(JsonWriter dest, Indent indent)
		{
			dest.Write(JsonText.Quote(Value), indent);
		}
	}

	/// <summary>
	/// JSON number.
	/// </summary>
	public class JsonInteger : JsonNode
	{
		public long Value;

		/// <summary>
		/// Returns a decimal string representation of the value.
		/// </summary>
		public override string ToString()
		{
			return Value.ToString();
		}

		protected override void WriteTo(JsonWriter dest, Indent indent)
		{
			dest.Write(Value.ToString(), indent);
		}
	}

	/// <summary>
	/// JSON float.
	/// </summary>
	public class JsonDouble : JsonNode
	{
		public double Value;

		/// <summary>
		/// Returns a string representation of the numeric value.
		/// </summary>
		public override string ToString()
		{
			return Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		protected override void WriteTo(JsonWriter dest, Indent indent)
		{
			// Invariant culture keeps '.' as the decimal separator on any locale.
			dest.Write(Value.ToString(System.Globalization.CultureInfo.InvariantCulture), indent);
		}
	}

	/// <summary>
	/// JSON boolean.
	/// </summary>
	public class JsonBoolean : JsonNode
	{
		public bool Value;

		/// <summary>
		/// Returns a string representation of the value (either true or false).
		/// </summary>
		public override string ToString()
		{
			return Value.ToString();
		}

		protected override void WriteTo(JsonWriter dest, Indent indent)
		{
			// bool.ToString gives "True"/"False"; lowering yields the JSON literals.
			dest.Write(Value.ToString().ToLower(), indent);
		}
	}

	/// <summary>
	/// JSON null value.
	/// </summary>
	public class JsonNull : JsonNode
	{
		/// <summary>
		/// Returns a string representation of the value.
		/// </summary>
		public override string ToString()
		{
			return "(null)";
		}

		protected override void WriteTo(JsonWriter dest, Indent indent)
		{
			dest.Write("null", indent);
		}
	}

	/// <summary>
	/// JSON array.
	/// </summary>
	public class JsonArray : JsonNode
	{
		/// <summary>
		/// May be null after the parameterless constructor or a null sequence; readers treat null
		/// as zero items.
		/// </summary>
		public JsonNode[] Items;

		/// <summary>
		/// Creates a new list containing the specified elements.
		/// </summary>
		public JsonArray(IEnumerable<JsonNode> content)
		{
			Items = content?.ToArray();
		}

		/// <summary>
		/// Creates a new empty list.
		/// </summary>
		public JsonArray()
		{
		}

		/// <summary>
		/// Finds a member of the list by index.
		/// </summary>
		protected override JsonNode GetChild(JsonPath.PathSegment2 item)
		{
			if (item.Kind == JsonPath.PathSegment2.PathSegmentKind.Index)
				return DataExtensions.TryGet(Items, item.Index);
			return null;
		}

		protected override void SetChild(JsonPath.PathSegment2 item, JsonNode value)
		{
			// Equal to the count appends, smaller overwrites, larger throws: on 2 items, index 2
			// adds a third and index 3 throws.
			if (item.Kind == JsonPath.PathSegment2.PathSegmentKind.Index)
			{
				int count = Items?.Length ?? 0;
				if (item.Index > count)
					throw new Exception("Index out of range");
				if (item.Index == count)
				{
					Add(value);
					return;
				}
				Items[item.Index] = value;
				return;
			}
			throw new Exception("Lists do not support named access");
		}

		/// <summary>
		/// Expects t on '[' and leaves it after ']'. [] is handled before the loop because the loop
		/// always parses an element first. For the same reason, a comma directly before ']' sends
		/// ']' to JsonText.Parse, which throws. Input ending after '[' or a comma returns the items
		/// read so far.
		/// </summary>
		internal static JsonArray ParseArray(IEnumerator<Tokenizer.Token> t, string json)
		{
			if (t.Current.Kind != Tokenizer.TokenKind.Bracket || json[t.Current.Start] != '[')
			{
				throw new ValidationException("JSON list does not start with '[' at offset " + t.Current.Start);
			}
			var list = new List<JsonNode>();
			if (!t.MoveNext())
			{
				return new JsonArray(list);
			}
			if (t.Current.Kind == Tokenizer.TokenKind.Bracket && json[t.Current.Start] == ']')
			{
				t.MoveNext();
				return new JsonArray(list);
			}
			while (true)
			{
				list.Add(JsonText.Parse(t, json));
				if (t.Current.Kind == Tokenizer.TokenKind.Operator && json[t.Current.Start] == ',')
				{
					if (!t.MoveNext())
					{
						return new JsonArray(list);
					}
					continue;
				}
				break;
			}
			if (t.Current.Kind == Tokenizer.TokenKind.Bracket && json[t.Current.Start] == ']')
			{
				t.MoveNext();
			}
			else
			{
				throw new ValidationException("Expected ',' or ']' within a JSON list at offset " + t.Current.Start);
			}
			return new JsonArray(list);
		}

		/// <summary>
		/// Returns a diagnostic string.
		/// </summary>
		public override string ToString()
		{
			return $"JSON list of {Items?.Length ?? 0} elements";
		}

		protected override void WriteTo(JsonWriter dest, Indent indent)
		{
			dest.Write("[", indent);
			var innerIndent = indent.Next();
			dest.WriteNewLine(innerIndent);
			if (Items != null && Items.Length != 0)
			{
				for (int i = 0; i < Items.Length; i++)
				{
					Items[i].WriteTo(dest, innerIndent);
					if (i != Items.Length - 1)
					{
						dest.Write(",", innerIndent);
						dest.WriteNewLine(innerIndent);
					}
				}
			}
			dest.WriteNewLine(indent);
			dest.Write("]", indent);
		}

		/// <summary>
		/// Appends an item to the list.
		/// </summary>
		public void Add(JsonNode item)
		{
			// A new array is built on each call, so n single appends copy O(n²) elements in total.
			Items = DataExtensions.AppendSlow(DataExtensions.EnsureNotNull<JsonNode>(Items), item).ToArray();
		}
	}

	[Flags]
	public enum JsonFormat
	{
		None = 0,
		Compact = 1
	}
}
