// Stand-in for SimpleJSON, which no package registry serves: only the members that Serializer calls.
// It reads everything Serializer.ToJson writes, bare numbers, enums and chars as keys and values
// included, so the text is split here rather than by System.Text.Json, which refuses those.
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace SimpleJSON
{
	public class JSONNode
	{
		string json_ = "";
		List<JSONNode> childs_ = new List<JSONNode>();
		List<KeyValuePair<string, JSONNode>> members_ = new List<KeyValuePair<string, JSONNode>>();

		// outside quotes, the text up to the next { } [ ] : , is a key or a value;
		// null when no object or array is found, or its brackets or quotes do not close
		public static JSONNode Parse(string json)
		{
			Stack<JSONNode> nodes = new Stack<JSONNode>();
			Stack<int> starts = new Stack<int>();
			StringBuilder token = new StringBuilder();
			bool quoted = false;
			string key = null;
			void AddChild(JSONNode child)
			{
				if (child != null && nodes.Count > 0)
					nodes.Peek().Add(key, child);
				key = null;
				token.Clear();
				quoted = false;
			}
			for (int i = 0; i < json.Length; ++i)
			{
				char c = json[i];
				if (c == '"')
				{
					for (++i; i < json.Length && json[i] != '"'; ++i)
						token.Append(json[i] != '\\' ? json[i] : Escaped(json, ref i));
					if (i >= json.Length)
						return null;
					quoted = true;
				}
				else if (c == '{' || c == '[')
				{
					JSONNode node = new JSONNode();
					AddChild(node);
					nodes.Push(node);
					starts.Push(i);
				}
				else if (c == ',' || c == '}' || c == ']')
				{
					AddChild(quoted || token.Length > 0 ? new JSONData(token.ToString()) : null);
					if (c == ',')
						continue;
					if (nodes.Count == 0 || json[starts.Peek()] != (c == '}' ? '{' : '['))
						return null;
					JSONNode node = nodes.Pop();
					int start = starts.Pop();
					node.json_ = json.Substring(start, i + 1 - start);
					if (nodes.Count == 0)
						return node;
				}
				else if (c == ':')
				{
					string name = token.ToString();
					AddChild(null);
					key = name;
				}
				else if (!char.IsWhiteSpace(c))
					token.Append(c);
			}
			return null;
		}

		// the character escaped by the backslash before i; i ends on the escape's last character
		static char Escaped(string json, ref int i)
		{
			if (++i == json.Length)
				return '\\';
			switch (json[i])
			{
				case 'b': return '\b';
				case 'f': return '\f';
				case 'n': return '\n';
				case 'r': return '\r';
				case 't': return '\t';
				case 'u':
					if (i + 4 >= json.Length)
						return 'u';
					i += 4;
					return (char)System.Convert.ToInt32(json.Substring(i - 3, 4), 16);
				default: return json[i];
			}
		}

		void Add(string key, JSONNode child)
		{
			childs_.Add(child);
			if (key != null)
				members_.Add(new KeyValuePair<string, JSONNode>(key, child));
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
