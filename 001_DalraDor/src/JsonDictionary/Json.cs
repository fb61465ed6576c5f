using System.Collections.Generic;
using System.Text.Json;

namespace DalraDor.JsonDictionary
{
    /// <summary>A JSON value: an object, a null, or another value kept as its JSON text.</summary>
    public class JsonValue
    {
        public string RawText { get; protected set; }
    }

    public class JsonNullValue : JsonValue
    {
        public JsonNullValue()
        {
            RawText = "null";
        }
    }

    /// <summary>A JSON object; a missing key reads as null.</summary>
    public class JsonObject : JsonValue
    {
        private readonly Dictionary<string, JsonValue> members = new Dictionary<string, JsonValue>();

        public JsonValue this[string key]
        {
            get { return members.TryGetValue(key, out JsonValue value) ? value : null; }
        }

        public void Add(string key, JsonValue value)
        {
            members.Add(key, value);
        }
    }

    public static class Json
    {
        /// <summary>The object that the text holds; null when it is not a JSON object.</summary>
        public static JsonObject ParseJson(string text)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(text))
                    return Convert(document.RootElement) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static JsonValue Convert(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Null)
                return new JsonNullValue();
            if (element.ValueKind != JsonValueKind.Object)
                return new JsonText(element.GetRawText());
            JsonObject obj = new JsonObject();
            foreach (JsonProperty property in element.EnumerateObject())
                obj.Add(property.Name, Convert(property.Value));
            return obj;
        }

        private sealed class JsonText : JsonValue
        {
            public JsonText(string rawText)
            {
                RawText = rawText;
            }
        }
    }
}
