/*
 * Converts JsonNode trees to .NET values and back by reflection. Deserialize picks a branch by
 * target type and recurses for array items, dictionary values and public fields. It passes
 * aAllowMismatch down, so a node of the wrong kind either throws through ReportMismatch or becomes
 * null. Serialize and SerializeToLines run the recursive WriteValue, helped by WriteMember and
 * EscapeString, into an IndentedWriter. Writing emits public properties and fields, while reading
 * fills only fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using MeldeTia.Tools;

public static class JsonSerializer
{
	/// <summary>
	/// Both a JSON null and the string "null" count as null, but only array and class/struct
	/// targets check this; string, integer, bool and double targets report a mismatch instead.
	/// </summary>
	static bool IsNullValue(JsonNode aNode)
	{
		if (aNode is JsonNode.JsonString str && str.Value == "null")
			return true;
		if (aNode is JsonNode.JsonNull)
			return true;
		return false;
	}

	public static T Deserialize<T>(JsonNode aNode, bool aAllowMismatch = false)
	{
		return (T)Deserialize(typeof(T), aNode, aAllowMismatch);
	}

	/// <summary>
	/// Yields null when mismatches are allowed, else throws naming the expected kind, e.g.
	/// "Expected a JSON integer".
	/// </summary>
	static object ReportMismatch(bool aAllowMismatch, string aExpected)
	{
		if (aAllowMismatch)
			return null;
		throw new Exception("Expected a JSON " + aExpected);
	}

	public static object Deserialize(Type aType, JsonNode aNode, bool aAllowMismatch = false)
	{
		if (aType == typeof(string))
		{
			// Integer nodes are also accepted for a string target, so 42 reads as the string "42".
			if (aNode is JsonNode.JsonInteger intNode)
				return intNode.Value.ToString();
			if (aNode is JsonNode.JsonString strNode)
				return strNode.Value;
			return ReportMismatch(aAllowMismatch, "string");
		}

		if (aType == typeof(int) || aType == typeof(uint) || aType == typeof(long) || aType == typeof(ulong))
		{
			if (!(aNode is JsonNode.JsonInteger intNode))
				return ReportMismatch(aAllowMismatch, "integer");
			// Convert.ChangeType converts with range checks, so a value out of the target's range,
			// such as -1 for uint, throws OverflowException.
			return Convert.ChangeType(intNode.Value, aType);
		}

		if (aType == typeof(int?))
		{
			// int? ignores aAllowMismatch: any non-integer node, including null, reads as null.
			if (!(aNode is JsonNode.JsonInteger intNode))
				return null;
			return (int)intNode.Value;
		}

		if (aType == typeof(bool))
		{
			if (!(aNode is JsonNode.JsonBoolean boolNode))
				return ReportMismatch(aAllowMismatch, "bool");
			return boolNode.Value;
		}

		if (aType == typeof(double))
		{
			if (aNode is JsonNode.JsonInteger intNode)
				return (double)intNode.Value;
			if (aNode is JsonNode.JsonDouble doubleNode)
				return doubleNode.Value;
			return ReportMismatch(aAllowMismatch, "double");
		}

		if (aType.IsArray)
		{
			if (IsNullValue(aNode))
				return null;
			if (!(aNode is JsonNode.JsonArray arrayNode))
				return ReportMismatch(aAllowMismatch, "list");

			Array result = Array.CreateInstance(aType.GetElementType(), arrayNode.Items.Length);
			for (int i = 0; i < result.Length; i++)
				result.SetValue(Deserialize(aType.GetElementType(), arrayNode.Items[i], aAllowMismatch), i);
			return result;
		}

		if (aType == typeof(Dictionary<string, string>))
		{
			if (!(aNode is JsonNode.JsonObject objNode))
				return ReportMismatch(aAllowMismatch, "object");
			return DataExtensions.ToOverridingDictionary<string, string, KeyValuePair<string, JsonNode>>(objNode.Entries, kv => kv.Key, kv => kv.Value.ToString(), null);
		}

		// Other string-keyed Dictionary types are built by reflection, calling Add(key, value) per
		// entry with each value decoded as the second type argument; a repeated key makes Add
		// throw.
		if (aType.IsGenericType && aType.GetGenericTypeDefinition() == typeof(Dictionary<,>) && aType.GetGenericArguments()[0] == typeof(string))
		{
			Type[] typeArgs = aType.GetGenericArguments();
			if (!(aNode is JsonNode.JsonObject objNode))
				return ReportMismatch(aAllowMismatch, "object");

			var constructor = aType.GetConstructor(Type.EmptyTypes) ?? throw new Exception(string.Format("No default constructor for {0}", aType));
			object result = constructor.Invoke(new object[0]);
			MethodInfo addMethod = aType.GetMethod("Add", typeArgs) ?? throw new Exception("Failed to get the 'add' method for " + aType);

			foreach (KeyValuePair<string, JsonNode> kv in objNode.Entries)
				addMethod.Invoke(result, new object[] { kv.Key, Deserialize(typeArgs[1], kv.Value, aAllowMismatch) });
			return result;
		}

		// A class needs a public parameterless constructor; the instance is built before the null
		// check, so a null node still runs the constructor.
		if (aType.IsClass || aType.IsValueType)
		{
			object result;
			if (aType.IsValueType)
				result = Activator.CreateInstance(aType);
			else
				result = aType.GetConstructor(Type.EmptyTypes).Invoke(new object[0]);

			if (IsNullValue(aNode))
				return null;
			if (!(aNode is JsonNode.JsonObject objNode))
				return ReportMismatch(aAllowMismatch, "object");

			// Each public field is looked up by its own name, then by the Name of each
			// JsonNameAttribute it carries (null meaning the empty key); a field with no matching
			// key keeps its constructed value.
			foreach (FieldInfo field in aType.GetFields())
			{
				JsonNode value = objNode.GetValue(field.Name);
				if (value == null)
				{
					foreach (var attr in field.GetCustomAttributes(typeof(JsonNameAttribute), false).OfType<JsonNameAttribute>())
					{
						value = objNode.GetValue(attr.Name ?? "");
						if (value != null)
							break;
					}
				}

				if (value != null)
					field.SetValue(result, Deserialize(field.FieldType, value, aAllowMismatch));
			}
			return result;
		}

		throw new Exception(string.Format("Type {0} not supported by JSON serializer", aType));
	}

	/// <summary>
	/// Scalars are appended to the current line; arrays and objects open their bracket there,
	/// indent their items, and put the closing bracket on a new line. A null is written as {}.
	/// </summary>
	static void WriteValue(object aValue, IndentedWriter aWriter)
	{
		if (aValue == null)
		{
			aWriter.AppendLine("{}");
			return;
		}

		Type type = aValue.GetType();
		if (type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(double))
		{
			// Invariant culture keeps the dot as decimal separator whatever the thread culture,
			// e.g. 1.5.
			aWriter.AppendToLastLine(Convert.ToString(aValue, System.Globalization.CultureInfo.InvariantCulture));
			return;
		}

		if (type == typeof(bool))
		{
			aWriter.AppendToLastLine((bool)aValue ? "true" : "false");
			return;
		}

		if (type == typeof(string))
		{
			aWriter.AppendToLastLine("\"" + EscapeString((string)aValue) + "\"");
			return;
		}

		if (type.IsArray)
		{
			// Every item after the first ends the previous line with "," and starts a new indented
			// line.
			bool first = true;
			aWriter.AppendToLastLine("[");
			using (aWriter.Indent())
			{
				aWriter.AppendLine("");
				foreach (object item in (Array)aValue)
				{
					if (first)
						first = false;
					else
					{
						aWriter.AppendToLastLine(",");
						aWriter.AppendLine("");
					}
					WriteValue(item, aWriter);
				}
			}
			aWriter.AppendLine("]");
			return;
		}

		if (type.IsClass || type.IsValueType)
		{
			aWriter.AppendToLastLine("{");
			using (aWriter.Indent())
			{
				aWriter.AppendLine("");
				bool first = true;

				// Properties come before fields, null members are skipped, and the one first flag
				// carries the comma logic across both loops.
				foreach (PropertyInfo property in type.GetProperties())
				{
					object value = property.GetValue(aValue, new object[0]);
					if (value == null)
						continue;

					var attr = property.GetCustomAttributes(typeof(JsonNameAttribute), false).OfType<JsonNameAttribute>().FirstOrDefault();
					WriteMember(property.Name, value, attr, aWriter, ref first);
				}

				foreach (FieldInfo field in type.GetFields())
				{
					object value = field.GetValue(aValue);
					if (value == null)
						continue;

					var attr = field.GetCustomAttributes(typeof(JsonNameAttribute), false).OfType<JsonNameAttribute>().FirstOrDefault();
					WriteMember(field.Name, value, attr, aWriter, ref first);
				}
			}
			aWriter.AppendLine("}");
			return;
		}

		throw new Exception("Unsupported object type for JSON serialization");
	}

	/// <summary>
	/// Only an Optional JsonNameAttribute affects output: it renames the member to its Name, or
	/// omits the member when Name is null; without Optional the member keeps its own name.
	/// </summary>
	static void WriteMember(string aName, object aValue, JsonNameAttribute aAttribute, IndentedWriter aWriter, ref bool aFirst)
	{
		if (aAttribute != null && aAttribute.Optional)
		{
			if (aAttribute.Name == null)
				return;
			aName = aAttribute.Name;
		}

		if (aFirst)
			aFirst = false;
		else
		{
			aWriter.AppendToLastLine(",");
			aWriter.AppendLine("");
		}

		aWriter.AppendToLastLine("\"" + EscapeString(aName) + "\": ");
		WriteValue(aValue, aWriter);
	}

	/// <summary>
	/// Escapes the quote, backslash, CR, LF, tab, backspace and form feed; every other character is
	/// copied unchanged, so a"b becomes a\"b.
	/// </summary>
	public static string EscapeString(string aText)
	{
		StringBuilder result = new StringBuilder();
		foreach (char ch in aText)
		{
			switch (ch)
			{
				case '\r':
					result.Append("\\r");
					break;
				case '\n':
					result.Append("\\n");
					break;
				case '\t':
					result.Append("\\t");
					break;
				case '\b':
					result.Append("\\b");
					break;
				case '\f':
					result.Append("\\f");
					break;
				case '\\':
					result.Append("\\\\");
					break;
				case '"':
					result.Append("\\\"");
					break;
				default:
					result.Append(ch);
					break;
			}
		}
		return result.ToString();
	}

	/// <summary>
	/// Serialize returns the writer's text whole; SerializeToLines runs the same pass and returns
	/// the writer's lines.
	/// </summary>
	public static string Serialize(object aValue)
	{
		IndentedWriter writer = new IndentedWriter();
		WriteValue(aValue, writer);
		return writer.GetText();
	}

	public static string[] SerializeToLines(object aValue)
	{
		IndentedWriter writer = new IndentedWriter();
		WriteValue(aValue, writer);
		return writer.GetLines();
	}
}
