using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RemoteSupport
{
    public static class JsonUtil
    {
        /// <summary>
        /// Merges the update JSON into the stored JSON (which may be null), object by object, and
        /// returns it written as T.
        /// </summary>
        public static string MergeJSON<T>(string stored, string update)
        {
            JObject merged = stored == null ? new JObject() : JObject.Parse(stored);
            merged.Merge(JObject.Parse(update), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return JsonConvert.SerializeObject(merged.ToObject<T>());
        }
    }
}
