/*
 * Acknowledges a poll reply by posting the routes that ToGet derives from it, together with the
 * reply's message header tag. The outcome comes back as a ResultParser dictionary holding the HTTP
 * status.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;
using CalvaTo.utils;
using Newtonsoft.Json;

namespace CalvaTo.BackendConnection.Sender
{
    /// <summary>
    /// Tells the backend that the poll reply came: its routes and message header tag. "success"
    /// holds the HTTP status.
    /// </summary>
    public class SendPollAckRequest
    {
        private static readonly string ackAddr = BackendManager.siteLinkForProd + Constants.actionPollAck;

        private readonly ListOfRoutes routes;

        public SendPollAckRequest(ListOfRoutes routes)
        {
            this.routes = routes;
        }

        public Task<Dictionary<string, object>> SendPollAckHttpClient()
        {
            // The body is built outside Parse, so a null reply throws to the caller instead of
            // becoming an exception entry.
            var ack = new PollAck { Routes = routes.ToGet().Routes, MsgHeadersTag = routes.MsgHeadersTag };
            return ResultParser.Parse(async () => await GenericJsonRequest<object>.GetUnWrappedRequest().MakeStatusPostRequest(ackAddr, ack));
        }

        /// <summary>
        /// Adds the tag to the routes body, so the JSON is the route list plus a msgHeadersTag
        /// field.
        /// </summary>
        private class PollAck : GetListOfRoutes
        {
            [JsonProperty("msgHeadersTag")]
            public string MsgHeadersTag { get; set; }
        }
    }
}
