// Pending (H9): minimal version of JsonText and JsonNode (ESPFetcher/JSON/JSONParser.cs and JSON.cs, out of the build
// until their Tokenizer comes in; H6's area): parsing into objects, arrays and strings, what ESPIDFSelectionDialog reads
// GitHub's tag lists with. Here System.Text.Json reads the text. The lead merges it.
using System.Collections.Generic;
using System.Linq;

public static class JsonText
{
	public static JsonNode Parse(string json)
	{
		using (var doc = System.Text.Json.JsonDocument.Parse(json))
			return JsonNode.From(doc.RootElement);
	}
}

public abstract class JsonNode
{
	internal static JsonNode From(System.Text.Json.JsonElement e)
	{
		switch (e.ValueKind)
		{
			case System.Text.Json.JsonValueKind.Object:
				return new JsonObject(e.EnumerateObject().Select(p => new KeyValuePair<string, JsonNode>(p.Name, From(p.Value))));
			case System.Text.Json.JsonValueKind.Array:
				return new JsonArray(e.EnumerateArray().Select(From));
			case System.Text.Json.JsonValueKind.String:
				return new JsonString { Value = e.GetString() };
			default:
				return new JsonString { Value = e.GetRawText() };
		}
	}

	public class JsonObject : JsonNode
	{
		public readonly Dictionary<string, JsonNode> Entries = new Dictionary<string, JsonNode>();

		public JsonObject(IEnumerable<KeyValuePair<string, JsonNode>> entries)
		{
			foreach (var kv in entries)
				Entries[kv.Key] = kv.Value;
		}

		public JsonNode GetValue(string name)
		{
			JsonNode result;
			if (Entries.TryGetValue(name, out result))
				return result;
			return null;
		}
	}

	public class JsonArray : JsonNode
	{
		public JsonNode[] Items;

		public JsonArray(IEnumerable<JsonNode> content)
		{
			Items = content?.ToArray();
		}
	}

	public class JsonString : JsonNode
	{
		public string Value;

		public override string ToString() => Value;
	}
}
