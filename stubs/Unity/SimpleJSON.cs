// Stand-in for SimpleJSON, the JSON reader the scripts use: JSON.Parse gives a JSONNode tree
// (object, array or value) read through indexers, Value, AsInt, AsFloat, AsBool and Count.
// A missing key or index gives an empty node, so a reply without a field reads as "" or 0.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SimpleJSON
{
    public class JSONNode : IEnumerable
    {
        readonly Dictionary<string, JSONNode> fields;
        readonly List<JSONNode> items;
        readonly string value;

        JSONNode(string value, Dictionary<string, JSONNode> fields = null, List<JSONNode> items = null)
        {
            this.value = value; this.fields = fields; this.items = items;
        }
        static readonly JSONNode empty = new JSONNode("");

        public JSONNode this[string key] => fields != null && fields.TryGetValue(key, out JSONNode n) ? n : empty;
        public JSONNode this[int index] =>
            items != null && index >= 0 && index < items.Count ? items[index]
            : fields != null && index >= 0 && index < fields.Count ? fields.Values.ElementAt(index) : empty;
        public int Count => items?.Count ?? fields?.Count ?? 0;
        public string Value => value ?? "";
        public int AsInt => (int)AsDouble;
        public float AsFloat => (float)AsDouble;
        public double AsDouble => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        public bool AsBool => bool.TryParse(Value, out bool b) ? b : AsInt != 0;
        public IEnumerator GetEnumerator() => ((IEnumerable)items ?? fields?.Values ?? (IEnumerable)new JSONNode[0]).GetEnumerator();
        public static implicit operator string(JSONNode n) => n?.Value;
        /// <summary>A value's text; an object or array as JSON, as the logs print a reply.</summary>
        public override string ToString() =>
            fields != null ? "{" + string.Join(",", fields.Select(f => Quote(f.Key) + ":" + f.Value.Json())) + "}"
            : items != null ? "[" + string.Join(",", items.Select(i => i.Json())) + "]" : Value;
        string Json() => value == null ? ToString() : Quote(value);
        /// <summary>
        /// Only backslash and the double quote are escaped here, so a value holding a newline, tab
        /// or other control character is written raw, whereas SimpleJSON writes those as escapes
        /// such as \n and \t.
        /// </summary>
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        internal static JSONNode Parse(string s)
        {
            int i = 0;
            JSONNode n = Read(s, ref i);
            Skip(s, ref i);
            if (i != s.Length) throw new FormatException("JSON: unexpected text at " + i);
            return n;
        }

        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static JSONNode Read(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, JSONNode>();
                i++; Skip(s, ref i);
                if (s[i] == '}') { i++; return new JSONNode(null, d); }
                while (true)
                {
                    Skip(s, ref i);
                    string key = ReadString(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    d[key] = Read(s, ref i);
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return new JSONNode(null, d);
                }
            }
            if (c == '[')
            {
                var l = new List<JSONNode>();
                i++; Skip(s, ref i);
                if (s[i] == ']') { i++; return new JSONNode(null, null, l); }
                while (true)
                {
                    l.Add(Read(s, ref i));
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return new JSONNode(null, null, l);
                }
            }
            if (c == '"') return new JSONNode(ReadString(s, ref i));
            int start = i;
            while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
            string word = s.Substring(start, i - start);
            // A JSON null becomes an empty value here, so its Value reads as "", whereas
            // SimpleJSON's null node reports "null" as its Value.
            if (word == "null") return new JSONNode("");
            if (word != "true" && word != "false" && !double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                throw new FormatException("JSON: bad value '" + word + "'");
            return new JSONNode(word);
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON: '" + c + "' expected at " + i);
            i++;
        }

        static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var b = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { b.Append(c); continue; }
                c = s[i++];
                switch (c)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u': b.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    default: b.Append(c); break;
                }
            }
            i++;
            return b.ToString();
        }
    }

    public static class JSON
    {
        public static JSONNode Parse(string text) => JSONNode.Parse(text);
    }
}
