using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Backend;
using CalvaTo.BackendConnection.Sender;
using CalvaTo.JsonModels;
using Xunit;

namespace CalvaTo.Tests
{
    using Route = global::Backend.Route;

    /// <summary>
    /// The route requests of the app against the backend replacement's rules (poll, acks, forget,
    /// status, visits, republish), each on a route of its own for a driver of its own, so the data
    /// file's routes stay as they are.
    /// </summary>
    [Collection("host")]
    public class RoutesRequestTests
    {
        private const string Driver = "reittitesti";
        private readonly HostFixture host;

        public RoutesRequestTests(HostFixture host)
        {
            this.host = host;
            string token = Guid.NewGuid().ToString("N");
            lock (host.State)
            {
                if (!host.State.Users.Any(u => u.Ident == Driver))
                {
                    host.State.Users.Add(new User { Ident = Driver, Password = "pw", IsDriver = true });
                }
                host.State.Sessions[token] = Driver;
            }
            var prefs = Android.App.Application.Context.GetSharedPreferences("Brarolix", Android.Content.FileCreationMode.Private).Edit();
            prefs.PutString("bearerToken", token);
            prefs.Commit();
        }

        private Route NewRoute()
        {
            var route = new Route
            {
                Ident = "T" + Guid.NewGuid().ToString("N").Substring(0, 9),
                Name = "Testireitti",
                Driver = Driver,
                Visits = new List<JsonObject> { new JsonObject { ["visitId"] = 1, ["placeId"] = 99999, ["placeName"] = "TESTIPAIKKA" } }
            };
            lock (host.State)
            {
                host.State.Routes.Add(route);
            }
            return route;
        }

        private static async Task<ListOfRoutes> Poll()
        {
            return (ListOfRoutes)(await new PollRequest("DRIVER_APP").SendPollRequest())["success"];
        }

        private static async Task<FetchRoutesVPResponse> Get(string ident)
        {
            var addr = Environment.GetEnvironmentVariable("CALVATO_BACKEND") + utils.Constants.actionGetRoutes;
            var list = new ListOfRoutes { Routes = new List<CalvaTo.Route> { new CalvaTo.Route { RouteIdent = ident } } };
            var (code, routes) = await GenericJsonRequest<FetchRoutesVPResponse>.GetUnWrappedRequest().MakeJsonPostRequest(addr, list.ToGet());
            return routes;
        }

        [Fact]
        public async Task PollReportsARouteUntilPollAckedAndAgainWhenCancelled()
        {
            var route = NewRoute();
            var polled = await Poll();
            Assert.Contains(route.Ident, polled.Routes.Select(r => r.RouteIdent));
            Assert.Contains("MSG-1", polled.MsgHeaders.Select(m => m.Ident));
            Assert.DoesNotContain("MSG-3", polled.MsgHeaders.Select(m => m.Ident));

            var ack = await new SendPollAckRequest(polled).SendPollAckHttpClient();
            Assert.Equal(HttpStatusCode.NoContent, ack["success"]);
            Assert.DoesNotContain(route.Ident, (await Poll()).Routes.Select(r => r.RouteIdent));

            lock (host.State)
            {
                route.Cancel = true;
            }
            Assert.Contains(route.Ident, (await Poll()).Routes.Select(r => r.RouteIdent));
            Assert.True((await Get(route.Ident)).JsonRoutes.Single().Cancel);
        }

        [Fact]
        public async Task RoutesAckRecordsTheRouteAsStored()
        {
            var route = NewRoute();
            var got = await Get(route.Ident);
            Assert.True((await new SendGetRoutesAckRequest(got).SendRoutesAckHttpClient()).ContainsKey("success"));
            Assert.Equal(RoutesApi.Snapshot(host.State, route), route.Acked);
        }

        [Fact]
        public async Task ForgetTakesTheRouteOffTheDriversListEvenAfterRepublish()
        {
            var route = NewRoute();
            var forget = new List<JsonRoute> { new JsonRoute { RouteIdentity = route.Ident } };
            Assert.True((await new ForgetRouteRequest(forget).ForgetRoute()).ContainsKey("success"));
            Assert.True(await new RepublishRouteRequest().RepublishRoutes());
            Assert.DoesNotContain(route.Ident, (await Poll()).Routes.Select(r => r.RouteIdent));
            Assert.Empty((await Get(route.Ident)).JsonRoutes);
        }

        [Fact]
        public async Task RepublishHasTheDriversRoutesPolledAgain()
        {
            var route = NewRoute();
            await new SendPollAckRequest(await Poll()).SendPollAckHttpClient();
            Assert.True(await new RepublishRouteRequest().RepublishRoutes());
            Assert.Contains(route.Ident, (await Poll()).Routes.Select(r => r.RouteIdent));
        }

        [Fact]
        public async Task RouteEndBeforeStartIsOutOfSequenceAndAStartIsStored()
        {
            var route = new JsonRoute { RouteIdentity = NewRoute().Ident, Finished = new JsonTimedEvent { DT = "2023-11-06T15:00:00" } };
            var problem = (JsonProblem)(await new RouteStatusRequest(route).SendRouteStatus())["error"];
            Assert.EndsWith("/route-access-sequence", problem.Type);

            route.Started = new JsonTimedEvent { DT = "2023-11-06T10:30:00" };
            Assert.True((await new RouteStatusRequest(route).SendRouteStatus()).ContainsKey("success"));
            var stored = (await Get(route.RouteIdentity)).JsonRoutes.Single();
            Assert.Equal("2023-11-06T10:30:00", stored.Started.DT);
            Assert.Equal("2023-11-06T15:00:00", stored.Finished.DT);
        }

        [Fact]
        public async Task AVisitIsStoredOnTheRouteAndARepeatedExceptionAnswered()
        {
            var route = new JsonRoute { RouteIdentity = NewRoute().Ident };
            var visit = new JsonVisit
            {
                VisitId = 1,
                Arrived = new JsonTimedEvent { DT = "2023-11-06T11:20:00" },
                DeliveryTypeIdent = "HAND",
                Exceptions = new List<JsonException> { new JsonException { Code = "E01" } }
            };
            var reply = (RouteVisitResponse)(await new RouteVisitRequest(visit, route).SendRouteVisitRequest())["success"];
            Assert.Empty(reply.EnoughExceptions);
            var stored = (await Get(route.RouteIdentity)).JsonRoutes.Single().Visits.Single();
            Assert.Equal("2023-11-06T11:20:00", stored.Arrived.DT);
            Assert.Equal("HAND", stored.DeliveryTypeIdent);

            visit.Exceptions.Add(new JsonException { Code = "E01" });
            reply = (RouteVisitResponse)(await new RouteVisitRequest(visit, route).SendRouteVisitRequest())["success"];
            Assert.Contains("Palauta", reply.EnoughExceptions.Single().Instruction);
        }
    }
}
