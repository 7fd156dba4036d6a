// Stand-in for SimpleJSON, which no package registry serves: only the members that Serializer calls,
// with the parsing handed on to System.Text.Json.
using System.Collections.Generic;
using System.Text.Json;

namespace SimpleJSON
{
	public class JSONNode
	{
		string json_ = "";
		List<JSONNode> childs_ = new List<JSONNode>();
		List<KeyValuePair<string, JSONNode>> members_ = new List<KeyValuePair<string, JSONNode>>();

		// null when the text is not JSON
		public static JSONNode Parse(string json)
		{
			try
			{
				using (JsonDocument doc = JsonDocument.Parse(json))
				{
					return From(doc.RootElement);
				}
			}
			catch (JsonException)
			{
				return null;
			}
		}

		// strings, numbers, true, false and null are plain values; objects and arrays keep their children
		static JSONNode From(JsonElement e)
		{
			if (e.ValueKind == JsonValueKind.String)
				return new JSONData(e.GetString());
			if (e.ValueKind != JsonValueKind.Object && e.ValueKind != JsonValueKind.Array)
				return new JSONData(e.GetRawText());

			JSONNode node = new JSONNode();
			node.json_ = e.GetRawText();
			if (e.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement item in e.EnumerateArray())
					node.childs_.Add(From(item));
				return node;
			}
			foreach (JsonProperty member in e.EnumerateObject())
			{
				JSONNode child = From(member.Value);
				node.childs_.Add(child);
				node.members_.Add(new KeyValuePair<string, JSONNode>(member.Name, child));
			}
			return node;
		}

		public IEnumerable<JSONNode> Childs
		{
			get { return childs_; }
		}

		public IEnumerable<KeyValuePair<string, JSONNode>> AsObject
		{
			get { return members_; }
		}

		protected virtual string Value()
		{
			return json_;
		}

		public static explicit operator string(JSONNode node)
		{
			return node.Value();
		}

		public override string ToString()
		{
			return json_;
		}
	}

	public class JSONData : JSONNode
	{
		string value_;

		public JSONData(string value)
		{
			value_ = value;
		}

		protected override string Value()
		{
			return value_;
		}

		public override string ToString()
		{
			return "\"" + JsonEncodedText.Encode(value_).ToString() + "\"";
		}
	}
}
