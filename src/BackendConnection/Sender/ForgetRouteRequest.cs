/*
 * Sends the identities of the given routes to the forget endpoint and reports only the HTTP
 * status, wrapped by ResultParser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;
using CalvaTo.utils;

namespace CalvaTo.BackendConnection.Sender
{
    /// <summary>
    /// Asks the backend to take the routes off the driver's list. "success" holds the HTTP status.
    /// </summary>
    public class ForgetRouteRequest
    {
        private static readonly string forgetAddr = BackendManager.siteLinkForProd + Constants.actionForgetRoutes;

        private readonly List<JsonRoute> routes;

        public ForgetRouteRequest(List<JsonRoute> routes)
        {
            this.routes = routes;
        }

        public Task<Dictionary<string, object>> ForgetRoute()
        {
            // The body is built before Parse runs, so a null route list throws to the caller
            // instead of becoming an exception entry.
            var forget = new GetListOfRoutes { Routes = routes.Select(r => new Route { RouteIdent = r.RouteIdentity }).ToList() };
            return ResultParser.Parse(async () => await GenericJsonRequest<object>.GetUnWrappedRequest().MakeStatusPostRequest(forgetAddr, forget));
        }
    }
}
