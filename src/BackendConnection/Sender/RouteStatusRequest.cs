using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;
using CalvaTo.utils;

namespace CalvaTo.BackendConnection.Sender
{
    /// <summary>
    /// Sends the start and the end of the route as far as they are set. "success" holds the HTTP
    /// status.
    /// </summary>
    public class RouteStatusRequest
    {
        private static readonly string statusAddr = BackendManager.siteLinkForProd + Constants.actionRouteStatusFormat;

        private readonly JsonRoute route;

        public RouteStatusRequest(JsonRoute route)
        {
            this.route = route;
        }

        public Task<Dictionary<string, object>> SendRouteStatus()
        {
            var status = new { started = route.Started, finished = route.Finished };
            return ResultParser.Parse(async () => await GenericJsonRequest<object>.GetUnWrappedRequest().MakeStatusPostRequest(string.Format(statusAddr, route.RouteIdentity), status));
        }
    }
}
