using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Backend;
using CalvaTo.BackendConnection.Sender;
using Xunit;

namespace CalvaTo.Tests
{
    /// <summary>
    /// The route rules of the backend replacement (poll, acks, forget, status, visits, republish),
    /// each on a route of its own for a driver of its own, so the data file's routes stay as they are.
    /// </summary>
    [Collection("host")]
    public class RoutesRequestTests
    {
        private const string Driver = "reittitesti";
        private readonly HostFixture host;
        private readonly HttpClient http = new HttpClient();

        public RoutesRequestTests(HostFixture host)
        {
            this.host = host;
            lock (host.State)
            {
                if (!host.State.Users.Any(u => u.Ident == Driver))
                {
                    host.State.Users.Add(new User { Ident = Driver, Password = "pw", IsDriver = true });
                }
            }
            var auth = Ask(HttpMethod.Post, "auth", "{\"userIdent\":\"" + Driver + "\",\"password\":\"pw\"}");
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)auth["bearerToken"]);
        }

        private string Addr(string path)
        {
            return Environment.GetEnvironmentVariable("CALVATO_BACKEND") + path;
        }

        private JsonNode Ask(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, Addr(path));
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            var text = http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            return text == "" ? null : JsonNode.Parse(text);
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

        private static string Refs(Route route)
        {
            return "{\"routes\":[{\"ident\":\"" + route.Ident + "\"}]}";
        }

        private List<string> Polled()
        {
            return Ask(HttpMethod.Get, "poll?appType=DRIVER_APP")["routes"].AsArray().Select(r => (string)r["ident"]).ToList();
        }

        [Fact]
        public void PollReportsARouteUntilPollAckedAndAgainWhenItChangesOrIsCancelled()
        {
            var route = NewRoute();
            Assert.Contains(route.Ident, Polled());
            Ask(HttpMethod.Post, "poll/ack", Refs(route));
            Assert.DoesNotContain(route.Ident, Polled());

            lock (host.State)
            {
                route.Cancel = true;
            }
            Assert.Contains(route.Ident, Polled());
            var got = Ask(HttpMethod.Post, "routes", Refs(route))["routes"][0];
            Assert.True((bool)got["cancel"]);
        }

        [Fact]
        public void ForgetTakesTheRouteOffTheDriversListEvenAfterRepublish()
        {
            var route = NewRoute();
            Ask(HttpMethod.Post, "routes/forget", Refs(route));
            Ask(HttpMethod.Post, "routes/republish");
            Assert.DoesNotContain(route.Ident, Polled());
            Assert.Empty(Ask(HttpMethod.Post, "routes", Refs(route))["routes"].AsArray());
        }

        [Fact]
        public void RouteEndBeforeStartIsOutOfSequenceAndAStartIsStored()
        {
            var route = NewRoute();
            var problem = Ask(HttpMethod.Post, $"routes/{route.Ident}/status", "{\"finished\":{\"dt\":\"2023-11-06T15:00:00\"}}");
            Assert.EndsWith("/route-access-sequence", (string)problem["type"]);
            Ask(HttpMethod.Post, $"routes/{route.Ident}/status", "{\"started\":{\"dt\":\"2023-11-06T10:30:00\"}}");
            Assert.Equal("2023-11-06T10:30:00", (string)Ask(HttpMethod.Post, "routes", Refs(route))["routes"][0]["started"]["dt"]);
        }

        [Fact]
        public void APostedVisitIsStoredReportedAndItsRepeatedExceptionAnswered()
        {
            var route = NewRoute();
            Ask(HttpMethod.Post, "poll/ack", Refs(route));
            var visit = "{\"visitId\":1,\"arrived\":{\"dt\":\"2023-11-06T11:20:00\"},\"deliveryMethodIdent\":\"HAND\",\"exceptions\":[{\"code\":\"E01\"}]}";
            Assert.Empty(Ask(HttpMethod.Post, $"routes/{route.Ident}/visits", visit)["enoughExceptions"].AsArray());
            Assert.Contains(route.Ident, Polled());
            var stored = Ask(HttpMethod.Post, "routes", Refs(route))["routes"][0]["visits"][0];
            Assert.Equal("HAND", (string)stored["deliveryMethodIdent"]);
            Assert.Equal("2023-11-06T11:20:00", (string)stored["arrived"]["dt"]);

            visit = "{\"visitId\":1,\"exceptions\":[{\"code\":\"E01\"},{\"code\":\"E01\"}]}";
            var reply = Ask(HttpMethod.Post, $"routes/{route.Ident}/visits", visit);
            Assert.Single(reply["enoughExceptions"].AsArray());
        }

        [Fact]
        public async Task RepublishRouteRequestHasTheDriversRoutesPolledAgain()
        {
            var route = NewRoute();
            Ask(HttpMethod.Post, "poll/ack", Refs(route));
            var token = http.DefaultRequestHeaders.Authorization.Parameter;
            var prefs = Android.App.Application.Context.GetSharedPreferences("Brarolix", Android.Content.FileCreationMode.Private).Edit();
            prefs.PutString("bearerToken", token);
            prefs.Commit();
            Assert.True(await new RepublishRouteRequest().RepublishRoutes());
            Assert.Contains(route.Ident, Polled());
        }
    }
}
