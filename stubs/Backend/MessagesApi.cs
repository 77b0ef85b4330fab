// Backend replacement: the message path of the stand-in for CalvaTo's backend. A poll reply names
// the user's messages by ident and version; this answers one message whole from the state.
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Backend.Server;

namespace Backend
{
    public static class MessagesApi
    {
        public static void Map(WebApplication app, State s)
        {
            app.MapGet("/mob/messages/{ident}", (string ident) => { lock (s) { return GetMessage(s, ident); } });
        }

        private static IResult GetMessage(State s, string ident)
        {
            var msg = (s.Messages ?? new JsonArray()).FirstOrDefault(m => (string)m["messageIdent"] == ident);
            if (msg == null)
            {
                return Problem(404, "message-not-found", "Viestiä ei löydy", ident);
            }
            return Reply(msg);
        }
    }
}
