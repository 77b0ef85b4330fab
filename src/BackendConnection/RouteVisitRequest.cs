/*
 * Posts one visit to the route's visit address, which is made by putting the route identity into
 * the format from Constants. The parsed RouteVisitResponse comes back inside a ResultParser
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;
using CalvaTo.utils;

namespace CalvaTo
{
    /// <summary>
    /// Sends a visit of the route: arrival, departure, parcels, exceptions, delivery and
    /// acknowledgements. "success" holds the RouteVisitResponse.
    /// </summary>
    public class RouteVisitRequest
    {
        private static readonly string visitAddr = BackendManager.siteLinkForProd + Constants.actionRouteVisitFormat;

        private readonly JsonVisit visit;
        private readonly JsonRoute route;

        public RouteVisitRequest(JsonVisit visit, JsonRoute route)
        {
            this.visit = visit;
            this.route = route;
        }

        public Task<Dictionary<string, object>> SendRouteVisitRequest()
        {
            return ResultParser.Parse(async () =>
            {
                // The route is read inside the lambda, so a null route throws there and surfaces
                // as an exception entry rather than as a thrown error.
                var (code, response) = await GenericJsonRequest<RouteVisitResponse>.GetUnWrappedRequest().MakeJsonPostRequest(string.Format(visitAddr, route.RouteIdentity), visit);
                return response;
            });
        }
    }
}
