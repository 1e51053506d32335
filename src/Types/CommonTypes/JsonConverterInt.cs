using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonTypes
{
    /// <summary>
    /// Reads a list of ids given as a JSON array or as one string of comma-separated ids ("1,2,3"); writes a JSON array
    /// </summary>
    public class JsonConverterInt : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Applies to any type that can be assigned to ICollection<int>.
            return typeof(ICollection<int>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.String)
            {
                // "1, 2,,3" reads as [1,2,3] because entries are trimmed and empty ones skipped. A
                // non-numeric entry throws FormatException.
                return token.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToList();
            }
            // Any other token is read as a JSON array of numbers.
            return token.ToObject<List<int>>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
