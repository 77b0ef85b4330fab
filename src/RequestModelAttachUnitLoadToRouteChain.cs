/*
 * Request body carrying a route chain cookie and a package type, sent as routeChainCookie and
 * packageType.
 */
using Newtonsoft.Json;

namespace CalvaTo
{
    public class RequestModelAttachUnitLoadToRouteChain : JsonBase
    {
        [JsonProperty("routeChainCookie")]
        public string RouteChainCookie { get; set; }
        [JsonProperty("packageType")]
        public string PackageType { get; set; }
    }
}
