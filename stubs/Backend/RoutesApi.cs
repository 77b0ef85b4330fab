// Backend replacement: the driver's route paths of the stand-in for CalvaTo's backend (poll and
// its ack, get-routes ack, route status, visits, forget, republish), answered from the state and
// changing it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Backend.Server;

namespace Backend
{
    public static class RoutesApi
    {
        /// <summary>
        /// The visit fields the driver reports; a posted visit replaces these on the route's visit.
        /// </summary>
        private static readonly string[] VisitFields =
        {
            "arrived", "departed", "planPkgs", "packages", "exceptions", "deliveryMethodIdent", "deliveryPlacementIdent", "customerAcknowledgements", "magazineUnits"
        };

        public static void Map(WebApplication app, State s)
        {
            app.MapGet("/mob/poll", (string appType, HttpContext c) => { lock (s) { return Poll(s, appType, User(c)); } });
            app.MapPost("/mob/poll/ack", (PollAckRequest r, HttpContext c) => { lock (s) { return PollAck(s, r, User(c)); } });
            app.MapPost("/mob/routes/ack", (Api.RoutesRequest r, HttpContext c) => { lock (s) { return RoutesAck(s, r, User(c)); } });
            app.MapPost("/mob/routes/forget", (Api.RoutesRequest r, HttpContext c) => { lock (s) { return Forget(s, r, User(c)); } });
            app.MapPost("/mob/routes/republish", (HttpContext c) => { lock (s) { return Republish(s, User(c)); } });
            app.MapPost("/mob/routes/{ident}/status", (string ident, StatusRequest r, HttpContext c) => { lock (s) { return RouteStatus(s, ident, r, User(c)); } });
            app.MapPost("/mob/routes/{ident}/visits", (string ident, JsonObject v, HttpContext c) => { lock (s) { return Visit(s, ident, v, User(c)); } });
        }

        private static string User(HttpContext c)
        {
            return c.Items["user"] as string;
        }

        public class PollAckRequest : Api.RoutesRequest
        {
            public string MsgHeadersTag { get; set; }
        }

        public class StatusRequest
        {
            public JsonNode Started { get; set; }
            public JsonNode Finished { get; set; }
        }

        /// <summary>
        /// The route's reply as text without what the driver reports (start, end and the visit
        /// fields), to tell whether the backend changed it.
        /// </summary>
        public static string Snapshot(State s, Route r)
        {
            var reply = JsonSerializer.SerializeToNode(Api.RouteReply(s, r), State.Options).AsObject();
            reply.Remove("started");
            reply.Remove("finished");
            foreach (var visit in reply["visits"]?.AsArray() ?? new JsonArray())
            {
                foreach (var field in VisitFields)
                {
                    visit.AsObject().Remove(field);
                }
            }
            return reply.ToJsonString();
        }

        private static List<Route> DriversRoutes(State s, IEnumerable<Api.RouteRef> refs, string user)
        {
            var idents = (refs ?? new List<Api.RouteRef>()).Select(rr => rr.Ident).ToList();
            return s.Routes.Where(r => r.Driver == user && idents.Contains(r.Ident)).ToList();
        }

        /// <summary>
        /// For the driver app: the routes of the driver that the backend made, changed or cancelled
        /// since the last poll ack or get-routes ack (not what the driver sent). For any app: the
        /// headers of the messages the user sees now.
        /// </summary>
        private static IResult Poll(State s, string app, string user)
        {
            var routes = app != "DRIVER_APP" ? new List<Route>() : s.Routes.Where(r => r.Driver == user && Snapshot(s, r) != r.Acked).ToList();
            var headers = Messages(s, app, user).Select(m => new { ident = (string)m["messageIdent"], version = (string)m["version"] }).ToList();
            var tag = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join(";", headers.Select(h => h.ident + ":" + h.version))))).Substring(0, 16);
            return Reply(new
            {
                routes = routes.Select(r => new { ident = r.Ident, name = r.Name }),
                msgHeaders = headers,
                msgHeadersTag = tag
            });
        }

        /// <summary>
        /// Messages in their visibility time whose target takes the app and the user: all mobiles,
        /// or the driver or terminal app; named users and routes narrow it.
        /// </summary>
        private static IEnumerable<JsonNode> Messages(State s, string app, string user)
        {
            var now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            var usersRoutes = s.Routes.Where(r => r.Driver == user).Select(r => r.Ident).ToList();
            return (s.Messages ?? new JsonArray()).Where(m =>
            {
                var t = m["target"];
                var start = (string)m["visibilityStartDt"];
                var end = (string)m["visibilityEndDt"];
                var users = t?["userIdents"]?.AsArray().Select(u => (string)u).ToList();
                var routes = t?["routeIds"]?.AsArray().Select(r => (string)r).ToList();
                bool forApp = (bool?)t?["allMobile"] == true
                    || (app == "DRIVER_APP" && (bool?)t?["driverApp"] == true)
                    || (app == "TERMINAL_APP" && (bool?)t?["terminalApp"] == true);
                return forApp
                    && (start == null || string.CompareOrdinal(start, now) <= 0)
                    && (end == null || string.CompareOrdinal(end, now) >= 0)
                    && (users == null || users.Contains(user))
                    && (routes == null || routes.Any(usersRoutes.Contains));
            });
        }

        /// <summary>
        /// Records the routes as told to the driver and the message header tag seen.
        /// </summary>
        private static IResult PollAck(State s, PollAckRequest r, string user)
        {
            foreach (var route in DriversRoutes(s, r.Routes, user))
            {
                route.Acked = Snapshot(s, route);
            }
            var u = s.Users.FirstOrDefault(x => x.Ident == user);
            if (u != null && r.MsgHeadersTag != null)
            {
                u.MsgHeadersTag = r.MsgHeadersTag;
            }
            return Results.NoContent();
        }

        /// <summary>
        /// Records the routes as stored on the device.
        /// </summary>
        private static IResult RoutesAck(State s, Api.RoutesRequest r, string user)
        {
            foreach (var route in DriversRoutes(s, r.Routes, user))
            {
                route.Acked = Snapshot(s, route);
            }
            return Results.NoContent();
        }

        /// <summary>
        /// Takes the routes off the driver's list; they are not polled or fetched after.
        /// </summary>
        private static IResult Forget(State s, Api.RoutesRequest r, string user)
        {
            foreach (var route in DriversRoutes(s, r.Routes, user))
            {
                route.Driver = null;
                route.Acked = null;
            }
            return Results.NoContent();
        }

        /// <summary>
        /// The next poll reports every route of the driver again.
        /// </summary>
        private static IResult Republish(State s, string user)
        {
            foreach (var route in s.Routes.Where(r => r.Driver == user))
            {
                route.Acked = null;
            }
            return Results.NoContent();
        }

        private static IResult RouteNotFound(string ident)
        {
            return Problem(404, "route-not-found", "Tuntematon reitti", $"Reittiä \"{ident}\" ei ole kuljettajalla");
        }

        /// <summary>
        /// Stores the start and the end given; an end before any start is out of sequence.
        /// </summary>
        private static IResult RouteStatus(State s, string ident, StatusRequest r, string user)
        {
            var route = s.Routes.FirstOrDefault(x => x.Driver == user && x.Ident == ident);
            if (route == null)
            {
                return RouteNotFound(ident);
            }
            if (r.Finished != null && r.Started == null && route.Started == null)
            {
                return Problem(409, "route-access-sequence", "Reittiä ei ole aloitettu", $"Reittiä \"{ident}\" ei voi lopettaa ennen aloitusta");
            }
            route.Started = r.Started ?? route.Started;
            route.Finished = r.Finished ?? route.Finished;
            return Results.NoContent();
        }

        /// <summary>
        /// Stores the reported fields on the route's visit and answers the exceptions of the visit
        /// that the place has now had as many times as their type allows ("enoughAfter").
        /// </summary>
        private static IResult Visit(State s, string ident, JsonObject v, string user)
        {
            var route = s.Routes.FirstOrDefault(x => x.Driver == user && x.Ident == ident);
            if (route == null)
            {
                return RouteNotFound(ident);
            }
            var visitId = (int?)v["visitId"];
            var visit = route.Visits.FirstOrDefault(x => (int?)x["visitId"] == visitId);
            if (visit == null)
            {
                return Problem(404, "visit-not-found", "Tuntematon käynti", $"Käyntiä {visitId} ei ole reitillä \"{ident}\"");
            }
            foreach (var field in VisitFields.Where(f => v[f] != null))
            {
                visit[field] = v[field].DeepClone();
            }
            var placeId = (int?)visit["placeId"];
            var placeExceptions = s.Routes.SelectMany(r => r.Visits).Where(x => (int?)x["placeId"] == placeId)
                .SelectMany(x => x["exceptions"]?.AsArray() ?? new JsonArray()).Select(e => (string)e?["code"]).ToList();
            var enough = (v["exceptions"]?.AsArray() ?? new JsonArray()).Select(e => (string)e?["code"]).Distinct()
                .Select(code => s.ExceptionTypes?.FirstOrDefault(t => (string)t["code"] == code))
                .Where(t => t?["enoughAfter"] != null && placeExceptions.Count(c => c == (string)t["code"]) >= (int)t["enoughAfter"])
                .Select(t => new { code = (string)t["code"], instruction = (string)t["enoughInstruction"] });
            return Reply(new { enoughExceptions = enough.ToList() });
        }
    }
}
