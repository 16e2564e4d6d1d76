/*
 * Wraps Json.NET so every call here uses one shared settings object with a default contract
 * resolver. The Try extension methods report success by a non-blank string or a non-null result;
 * they do not catch exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Evnotor.Mobile.CoreStandard
{
    public static class JsonNetHelper
    {
        private static readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings { ContractResolver = new DefaultContractResolver() };

        public static string Serialize(object obj, Formatting formatting = Formatting.Indented)
        {
            return JsonConvert.SerializeObject(obj, formatting, _jsonSerializerSettings);
        }

        public static T Deserialize<T>(string obj)
        {
            return JsonConvert.DeserializeObject<T>(obj, _jsonSerializerSettings);
        }

        public static bool TrySerialize(this object obj, out string serializedObject)
        {
            serializedObject = Serialize(obj);
            return !string.IsNullOrWhiteSpace(serializedObject);
        }

        public static bool TryDeserialize<T>(this string obj, out T deserializedObject)
        {
            // Malformed JSON still throws here; for a value type T the result is never null, so
            // this returns true.
            deserializedObject = Deserialize<T>(obj);
            return deserializedObject != null;
        }
    }
}
