// Stand-in for SimpleJSON: the members that urlHandler and urlMessages use, over System.Text.Json.
// A missing key gives an empty node (implicit string null, AsBool false); numbers and strings are
// read by value, so "1" and 1 are the same.
using System.Globalization;
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public class JSONNode
    {
        private readonly JsonNode node;

        public JSONNode() : this(new JsonObject()) { }
        private JSONNode(JsonNode node) { this.node = node; }

        public static JSONNode Parse(string aJSON) =>
            string.IsNullOrWhiteSpace(aJSON) ? null : new JSONNode(JsonNode.Parse(aJSON));

        public JSONNode this[string aKey] => new JSONNode(node is JsonObject o ? o[aKey] : null);
        public JSONNode this[int aIndex] =>
            new JSONNode(node is JsonArray a && aIndex >= 0 && aIndex < a.Count ? a[aIndex] : null);

        public string Value => node is JsonValue v ? (v.TryGetValue(out string s) ? s : v.ToJsonString()) : node?.ToJsonString();

        public bool AsBool => Value is string s && (bool.TryParse(s, out bool b) ? b : s.Length > 0);
        public double AsDouble => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        public int AsInt => (int)AsDouble;
        public uint AsUInt => (uint)AsDouble;
        public float AsFloat => (float)AsDouble;

        public static implicit operator string(JSONNode d) => d?.Value;
        public override string ToString() => node?.ToJsonString() ?? "null";
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON) => JSONNode.Parse(aJSON);
    }
}
