/*
 * Deserializes JSON with Newtonsoft, returning default(T), null for classes, when the text is
 * malformed.
 */
using Newtonsoft.Json;

namespace Shared.Utils
{
    public static class JsonHelper
    {
        public static T Deserialize<T>(string text)
        {
            try { return JsonConvert.DeserializeObject<T>(text); }
            catch (JsonException) { return default(T); }
        }
    }
}
