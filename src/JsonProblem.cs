/*
 * Json.NET model for an error response (type, title, detail, instance, status), read back from a
 * result dictionary.
 */
namespace CalvaTo
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class JsonProblem
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("detail")]
        public string Detail { get; set; }

        [JsonProperty("instance")]
        public string Instance { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        public static JsonProblem FromResultDictionary(Dictionary<string, object> resultDictionary)
        {
            // Null results both when the error key is absent and when its value is not already a
            // JsonProblem, since the as cast yields null.
            if (!resultDictionary.ContainsKey("error"))
            {
                return null;
            }

            return resultDictionary["error"] as JsonProblem;
        }
    }
}
