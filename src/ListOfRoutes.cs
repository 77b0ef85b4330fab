using System.Collections.Generic;
using System.Linq;
using CalvaTo.JsonModels;
using Newtonsoft.Json;

namespace CalvaTo
{
    /// <summary>
    /// The poll reply: the routes that changed for the user since the last poll ack (new, changed
    /// or cancelled; their contents are fetched with GetListOfRoutes) and the headers of the
    /// messages the user sees, with the tag of that header list.
    /// </summary>
    public class ListOfRoutes
    {
        [JsonProperty("routes")]
        public List<Route> Routes { get; set; } = new List<Route>();

        [JsonProperty("msgHeaders")]
        public List<JsonMessageHeaders> MsgHeaders { get; set; }

        [JsonProperty("msgHeadersTag")]
        public string MsgHeadersTag { get; set; }

        /// <summary>
        /// The request for the contents of these routes.
        /// </summary>
        public GetListOfRoutes ToGet()
        {
            return new GetListOfRoutes { Routes = Routes.Select(r => new Route { RouteIdent = r.RouteIdent }).ToList() };
        }
    }

    /// <summary>
    /// A route named in a poll reply or in a request.
    /// </summary>
    public class Route
    {
        [JsonProperty("ident")]
        public string RouteIdent { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string RouteName { get; set; }
    }

    /// <summary>
    /// The routes asked for (get routes), acknowledged or forgotten, by ident.
    /// </summary>
    public class GetListOfRoutes
    {
        [JsonProperty("routes")]
        public List<Route> Routes { get; set; } = new List<Route>();
    }
}
