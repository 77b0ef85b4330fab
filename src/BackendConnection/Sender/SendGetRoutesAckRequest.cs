/*
 * Acknowledges fetched routes by posting their identities, taken from the fetch response's
 * JsonRoutes, to the ack endpoint. The result dictionary holds the HTTP status under success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;
using CalvaTo.JsonModels;
using CalvaTo.utils;

namespace CalvaTo.BackendConnection.Sender
{
    /// <summary>
    /// Tells the backend that the fetched routes are stored on the device. "success" holds the
    /// HTTP status.
    /// </summary>
    public class SendGetRoutesAckRequest
    {
        private static readonly string ackAddr = BackendManager.siteLinkForProd + Constants.actionRoutesAck;

        private readonly FetchRoutesVPResponse routes;

        public SendGetRoutesAckRequest(FetchRoutesVPResponse routes)
        {
            this.routes = routes;
        }

        public Task<Dictionary<string, object>> SendRoutesAckHttpClient()
        {
            // The body is built outside Parse, so a null response or route list throws to the
            // caller rather than landing in the dictionary.
            var ack = new GetListOfRoutes { Routes = routes.JsonRoutes.Select(r => new Route { RouteIdent = r.RouteIdentity }).ToList() };
            return ResultParser.Parse(async () => await GenericJsonRequest<object>.GetUnWrappedRequest().MakeStatusPostRequest(ackAddr, ack));
        }
    }
}
