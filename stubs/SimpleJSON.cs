// Stand-in for the SimpleJSON library, which no package registry serves: the members that
// MultiplayerManager calls, with the parsing handed on to System.Text.Json.
using System.Text.Json;

namespace SimpleJSON
{
    public class JSONNode
    {
        readonly JsonElement element;
        public JSONNode(JsonElement element) { this.element = element; }

        /// <summary>A missing key gives an empty node, whose Value is "".</summary>
        public JSONNode this[string key] =>
            new JSONNode(element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out JsonElement value) ? value : default);

        public string Value => element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Undefined or JsonValueKind.Null => "",
            _ => element.GetRawText(),
        };

        public int AsInt => int.TryParse(Value, out int number) ? number : 0;

        public static implicit operator string(JSONNode node) => node?.Value;
    }

    public static class JSON
    {
        public static JSONNode Parse(string text) => new JSONNode(JsonDocument.Parse(text).RootElement);
    }
}
