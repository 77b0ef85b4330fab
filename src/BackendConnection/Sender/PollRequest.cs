using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;
using CalvaTo.utils;

namespace CalvaTo.BackendConnection.Sender
{
    /// <summary>
    /// Asks the backend what changed for the signed-in user of the app ("DRIVER_APP"): "success"
    /// holds the ListOfRoutes with the changed routes and the message headers.
    /// </summary>
    public class PollRequest
    {
        private static readonly string pollAddr = BackendManager.siteLinkForProd + Constants.actionPollFormat;

        private readonly string appType;

        public PollRequest(string appType)
        {
            this.appType = appType;
        }

        public Task<Dictionary<string, object>> SendPollRequest()
        {
            return ResultParser.Parse(async () =>
            {
                var (code, routes, resp) = await GenericJsonRequest<ListOfRoutes>.GetUnWrappedRequest().MakeGetRequest(string.Format(pollAddr, appType));
                return routes;
            });
        }
    }
}
