using System;
using System.Threading.Tasks;
using CalvaTo.JsonModels;
using CalvaTo.utils;

namespace CalvaTo.BackendConnection.Sender
{
    /// <summary>
    /// Fetches one message, named by a poll reply's header, with its text and target.
    /// </summary>
    public class MessageRequest
    {
        private static readonly string msgAddr = BackendManager.siteLinkForProd + Constants.actionGetMessageFormat;

        public async Task<JsonMessage> GetMessage(string ident)
        {
            var (code, msg, resp) = await GenericJsonRequest<JsonMessage>.GetUnWrappedRequest().MakeGetRequest(string.Format(msgAddr, Uri.EscapeDataString(ident)));
            return msg;
        }
    }
}
