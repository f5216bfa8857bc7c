/*
 * Thin Newtonsoft.Json wrappers with default settings. GetObjectFromJson throws on malformed JSON,
 * and PaymentsService.GetPayData catches that.
 */
using Newtonsoft.Json;

namespace Plugin.Sdk.Extensions
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T GetObjectFromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
