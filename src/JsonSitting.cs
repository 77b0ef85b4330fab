/*
 * Maps a sittings response: a list under "sittings" alongside whatever JsonBase carries, where
 * each entry has an integer "id" and a "name". ToString yields the name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaTo
{
    public class ResponseModelGetSittings : JsonBase
    {
        [JsonProperty("sittings")]
        public List<JsonSitting> Sittings { get; set; }
    }

    public class JsonSitting
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
