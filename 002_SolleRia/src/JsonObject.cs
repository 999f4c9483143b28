using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>A value in the JSON sent with a metadata review request.</summary>
    public interface IJsonValue
    {
        /// <summary>The value as plain strings, lists and dictionaries for the serializer.</summary>
        object Plain();
    }

    public sealed class JsonStringValue : IJsonValue
    {
        private readonly string value;
        public JsonStringValue(string value) { this.value = value ?? ""; }
        public object Plain() { return value; }
    }

    public sealed class JsonArray : IJsonValue
    {
        private readonly List<IJsonValue> items;
        public JsonArray(IEnumerable<IJsonValue> items) { this.items = (items ?? Enumerable.Empty<IJsonValue>()).ToList(); }
        public object Plain() { return items.Select(item => item.Plain()).ToList(); }
    }

    /// <summary>
    /// A JSON object built field by field; an empty object serializes as "{}".
    /// </summary>
    public sealed class JsonObject : IJsonValue
    {
        public Dictionary<string, IJsonValue> Values { get; } = new Dictionary<string, IJsonValue>();
        public object Plain() { return Values.ToDictionary(pair => pair.Key, pair => pair.Value == null ? null : pair.Value.Plain()); }
        public string Serialize() { return new JavaScriptSerializer().Serialize(Plain()); }
    }
}
