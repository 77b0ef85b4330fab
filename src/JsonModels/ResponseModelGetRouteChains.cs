using System.Collections.Generic;
using CalvaTo.DataModels.TerminalSpecific;

namespace CalvaTo.JsonModels
{
    /// <summary>
    /// Route chains of one day between two terminals.
    /// </summary>
    public class ResponseModelGetRouteChains : JsonBase
    {
        public List<RouteChain> routeChains { get; set; }
    }
}
