using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaTo.JsonModels
{
    /// <summary>
    /// The get-routes reply: the asked routes with their visits and visit pairs; a cancelled route
    /// comes with "cancel" set. The routes to forget are sorted out of JsonRoutes on the device.
    /// </summary>
    public class FetchRoutesVPResponse : JsonBase
    {
        [JsonProperty("routes")]
        public List<JsonRoute> JsonRoutes { get; set; } = new List<JsonRoute>();

        [JsonIgnore]
        public List<JsonRoute> JsonRoutesToForget { get; set; } = new List<JsonRoute>();
    }
}
