/*
 * Turns objects into indented JSON text and back with Newtonsoft.Json, with a storage variant that
 * escapes non-ASCII characters.
 */
using Newtonsoft.Json;

namespace NORSAVAN.Common.Serialization
{
    public class JsonSerializer
    {
        private static readonly JsonSerializerSettings StorageSettings = new JsonSerializerSettings
        {
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };

        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        public string SerializeForStorage(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented, StorageSettings);
        }

        public T Deserialize<T>(string serializedData)
        {
            // Escaped text reads back to the original characters.
            return JsonConvert.DeserializeObject<T>(serializedData);
        }
    }
}
