using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaTo.DataModels.TerminalSpecific
{
    /// <summary>
    /// Chain of routes that carries unit loads from one terminal to another; the cookie names the
    /// chain when a unit load is attached to it.
    /// </summary>
    public class RouteChain
    {
        [JsonProperty("cookie")]
        public string Cookie { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("routes")]
        public List<string> Routes { get; set; }
    }
}
