/*
 * Drives the driver app through the host shell against the test backend, and checks both the
 * screen dump and what the backend's shared state recorded. Each DriverTests instance gets a
 * driver of its own, adds routes to host.State, logs in, then sends shell commands such as tap,
 * wait, back and net off/on and reads the screen. Every read or write of host.State is wrapped in
 * lock(host.State), because the backend uses the same state while it answers the app's requests.
 * DriverRulesTests restarts the shell and calls RequestOrderManager and the poll-overlap manager
 * directly, to check when a route may be forgotten or ended and when a pending request stops
 * blocking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Backend;
using CalvaTo.Managers;
using Xunit;

namespace CalvaTo.Tests
{
    using Route = global::Backend.Route;

    /// <summary>
    /// The driver side from the login screen: route list and polling, route details, start and
    /// end, messages, offline and back, logs and about, log-out. Each test's routes belong to a
    /// driver of its own, so the data file's routes stay as they are.
    /// </summary>
    [Collection("host")]
    public class DriverTests
    {
        private readonly HostFixture host;
        private readonly string driver;

        public DriverTests(HostFixture host)
        {
            this.host = host;
            // NewDriver adds a user and restarts the shell at the login screen with the network
            // on. xUnit builds a new instance for each test, so every test starts with a fresh
            // driver.
            driver = host.NewDriver("kuski");
        }

        /// <summary>
        /// A route of the test's driver: a terminal pick-up and a drop with a parcel, and a drop
        /// visit without parcels; departed visits and a start make it ready to end.
        /// </summary>
        private Route AddRoute(string name, bool done = false)
        {
            // The identity is "D" followed by the first 9 hex digits of a new GUID, so routes
            // added by different tests get identities of their own.
            var ident = "D" + Guid.NewGuid().ToString("N").Substring(0, 9);
            // All three visits share the place id, planned times, address and info. Only the id,
            // the name and the terminal flag differ. The visit detail test looks for the "Ovikoodi
            // 4321" info.
            JsonObject Visit(int id, string place, bool terminal) => new JsonObject
            {
                ["visitId"] = id, ["placeId"] = 7338, ["placeName"] = place, ["isTerminal"] = terminal,
                ["planArriveDT"] = "2023-11-06T10:30:00", ["planDepartDT"] = "2023-11-06T10:45:00", ["address"] = "ESIMERKKITIE 1",
                ["postalCode"] = "30300", ["town"] = "FORSSA", ["info"] = "Ovikoodi 4321"
            };
            // Visit 3 is in no visit pair, so it has no parcels. Tests that need an action on it
            // add a pair from pick-up 1 to drop 3.
            var route = new Route
            {
                Ident = ident,
                Name = name,
                PlanStartDT = "2023-11-06T10:30:00",
                Driver = driver,
                Visits = new List<JsonObject> { Visit(1, "NOUTOPAIKKA", true), Visit(2, "JAKOPAIKKA", false), Visit(3, "TYHJÄ PAIKKA", false) },
                VisitPairs = new List<VisitPair> { new VisitPair { PickVisitId = 1, DropVisitId = 2, Parcels = new List<string> { "64148000101" } } }
            };
            // A done route has a Started record and a departed record on every visit, which is
            // what lets it be ended.
            if (done)
            {
                route.Started = new JsonObject { ["dt"] = "2023-11-06T10:00:00" };
                foreach (var v in route.Visits)
                {
                    v["departed"] = new JsonObject { ["dt"] = "2023-11-06T11:00:00" };
                }
            }
            // The route is added under the lock because the backend reads State.Routes while it
            // serves polls.
            lock (host.State)
            {
                host.State.Routes.Add(route);
            }
            return route;
        }

        private string Login() => host.Login(driver);

        /// <summary>
        /// Logs in, then has the backend hand the started route over on the next poll and waits
        /// until it is listed. Handed over at the log-in, the route would be stored while the
        /// log-in's resend of unsent requests reads the routes, which can see it before its visits
        /// and end it as a route without visits.
        /// </summary>
        private void LoginThenReceive(Route route)
        {
            // Clearing Driver keeps the route out of the list the log-in fetches. Restoring it
            // afterwards lets the next poll deliver it.
            var routeDriver = route.Driver;
            lock (host.State)
            {
                route.Driver = null;
            }
            Login();
            lock (host.State)
            {
                route.Driver = routeDriver;
            }
            // Waits at most three times 61 seconds and stops as soon as the route's name shows on
            // screen in quotes. Nothing is asserted here; a later TapRow throws if the row never
            // appeared.
            for (int i = 0; i < 3 && !Screen().Contains("\"" + route.Name + "\""); i++)
            {
                host.Shell.Do("wait 61");
            }
        }

        private string Screen() => host.Shell.Do("screen");

        private int RowIndex(string list, string text) => host.RowIndex(list, text);

        /// <summary>
        /// The shell addresses a row as list#index, and RowIndex finds that index in the current
        /// screen dump.
        /// </summary>
        private string TapRow(string list, string text) => host.Shell.Do($"tap {list}#{RowIndex(list, text)}");

        [Fact]
        public void DriverSeesTheRoutesAssignedToItAfterLogin()
        {
            var a = AddRoute("Testireitti A");
            var b = AddRoute("Testireitti B");
            // Login returns the shell output of the login tap, which names the activity it opened.
            var output = Login();
            Assert.Contains("activity: RoutesActivity", output);
            var screen = Screen();
            Assert.Contains("== RoutesActivity — Reitit", screen);
            Assert.Contains("route_tv TextView \"Testireitti A\"", screen);
            Assert.Contains("route_tv TextView \"Testireitti B\"", screen);
            // A non-null Acked on each route shows that the backend recorded the app's
            // acknowledgement of both routes.
            lock (host.State)
            {
                Assert.NotNull(a.Acked);
                Assert.NotNull(b.Acked);
            }
        }

        [Fact]
        public void PollBringsANewRouteAndForgetsACancelledOne()
        {
            // The old route is delivered at log-in. After log-in one route is added and the old
            // one is cancelled, so the next poll should bring one route and drop the other.
            var old = AddRoute("Peruttava reitti");
            Login();
            var added = AddRoute("Uusi reitti");
            lock (host.State)
            {
                old.Cancel = true;
            }
            // The rows of a route list that a poll replaces leave the messages' event.
            int RowHandlers() => (typeof(MessagingMngr).GetField("RouteSpcMsgsChanged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(MessagingMngr.Instance) as Delegate)?.GetInvocationList().Length ?? 0;
            // The handler count is read by reflection from the private delegate field, and is 0
            // when nothing is attached. Comparing it before and after the poll checks that the
            // replaced list's rows left as many handlers as the new rows added.
            int handlers = RowHandlers();
            var output = host.Shell.Do("wait 121");
            Assert.Contains("notification: Reitit päivittyivät", output);
            Assert.Equal(handlers, RowHandlers());
            var screen = Screen();
            Assert.Contains("\"Uusi reitti\"", screen);
            Assert.DoesNotContain("\"Peruttava reitti\"", screen);
            // The cancelled route is expected to have lost its driver on the backend, while the
            // new route keeps the test's driver.
            lock (host.State)
            {
                Assert.Null(old.Driver);
                Assert.Equal(driver, added.Driver);
            }
        }

        [Fact]
        public void TappedRouteShowsItsVisitsAndAVisitItsInfo()
        {
            AddRoute("Tarkasteltava reitti");
            Login();
            // Opening a route changes the title from the route list to the route's name and shows
            // its visits and a start button.
            TapRow("routes_recyclerview", "Tarkasteltava reitti");
            var screen = Screen();
            Assert.Contains("== RoutesActivity — Tarkasteltava reitti", screen);
            Assert.Contains("NOUTOPAIKKA", screen);
            Assert.Contains("JAKOPAIKKA", screen);
            Assert.Contains("buttonSelectedRouteStart Button \"Aloita reitti\"", screen);
            // Tapping a visit row opens its detail view. buttonDone then returns to the route's
            // visit list.
            TapRow("selected_route_recyclerview", "JAKOPAIKKA");
            screen = Screen();
            Assert.Contains("textView_name TextView \"JAKOPAIKKA\"", screen);
            Assert.Contains("textView_information TextView \"Ovikoodi 4321\"", screen);
            host.Shell.Do("tap buttonDone");
            Assert.Contains("selected_route_recyclerview", Screen());
        }

        [Fact]
        public void StartedRouteIsRecordedByTheBackend()
        {
            var route = AddRoute("Aloitettava reitti");
            Login();
            TapRow("routes_recyclerview", "Aloitettava reitti");
            // Starting asks for confirmation in a dialog first. Once it is confirmed, the start
            // button leaves the screen and the backend holds a Started record.
            Assert.Contains("dialog: Reitin aloitus", host.Shell.Do("tap buttonSelectedRouteStart"));
            host.Shell.Do("tap \"Aloita\"");
            Assert.DoesNotContain("buttonSelectedRouteStart", Screen());
            lock (host.State)
            {
                Assert.NotNull(route.Started);
            }
        }

        [Fact]
        public void EndedRouteIsSentAndForgotten()
        {
            // The route starts out done. Then visit 3 loses its departed record and is paired with
            // pick-up 1, so it gets an action button and becomes the only step left before the
            // end.
            var route = AddRoute("Lopetettava reitti", done: true);
            lock (host.State)
            {
                route.Visits[2].Remove("departed");
                route.VisitPairs.Add(new VisitPair { PickVisitId = 1, DropVisitId = 3 });
            }
            // LoginThenReceive is used rather than Login for the reason given in its summary.
            LoginThenReceive(route);
            TapRow("routes_recyclerview", "Lopetettava reitti");
            // The last visit is sent, and leaving the route screen then ends the route.
            host.Shell.Do($"tap selected_route_recyclerview#{RowIndex("selected_route_recyclerview", "TYHJÄ PAIKKA")}/ListItemActionButton");
            host.Shell.Do("tap \"OK\"");
            host.Shell.Do("back");
            Assert.Contains("== RoutesActivity — Reitit", Screen());
            // Finished is checked after one wait and the cleared Driver only after a second, so
            // the end and the forget may come on different polls.
            host.Shell.Do("wait 121");
            lock (host.State)
            {
                Assert.NotNull(route.Visits[2]["departed"]);
                Assert.NotNull(route.Finished);
            }
            host.Shell.Do("wait 121");
            lock (host.State)
            {
                Assert.Null(route.Driver);
            }
        }

        /// <summary>
        /// The values are put into the JSON text without escaping, so they must contain no quote or
        /// backslash. The target limits the message to the driver app and to the one route.
        /// </summary>
        private static JsonNode Message(string ident, string text, string routeIdent) => JsonNode.Parse(
            "{ \"messageIdent\": \"" + ident + "\", \"version\": \"1\", \"text\": \"" + text + "\", \"modifiedDt\": \"2023-11-06T09:00:00\", " +
            "\"target\": { \"driverApp\": true, \"routeIds\": [ \"" + routeIdent + "\" ] } }");

        /// <summary>
        /// The unread count on the toolbar badge, 0 without a badge.
        /// </summary>
        private int Badge()
        {
            // First throws when the screen has no "menu:" line. For example, in "menu: Viestit (3)
            // | ..." i points at "Viestit (", i + 9 is the first digit, and the length up to ')'
            // is 1, which gives 3.
            var line = Screen().Split('\n').First(l => l.Trim().StartsWith("menu:"));
            var i = line.IndexOf("Viestit (");
            return i < 0 ? 0 : int.Parse(line.Substring(i + 9, line.IndexOf(')', i) - i - 9));
        }

        [Fact]
        public void MessagesShowInTheBadgeAndTheList()
        {
            var route = AddRoute("Viestireitti");
            lock (host.State)
            {
                host.State.Messages.Add(Message("MSG-" + driver, "Viesti reitille", route.Ident));
            }
            Login();
            // Messages from the data file or from earlier tests may also count, so only "at least
            // one" is asserted, and the later badge checks are relative to this value.
            int unread = Badge();
            Assert.True(unread >= 1);
            int row = RowIndex("routes_recyclerview", "Viestireitti");
            Assert.Contains("messagesCountLabel_tv TextView \"(1)\"", Screen());
            // Tapping the route row's message icon opens the route's messages. Closing the dialog
            // marks the message read, so the badge drops by one.
            var output = host.Shell.Do($"tap routes_recyclerview#{row}/newMessages_iv");
            Assert.Contains("dialog: Reitin viestit {Uusi: 6.11.2023 09:00 Viesti reitille}", output);
            host.Shell.Do("tap \"Sulje\"");
            Assert.Equal(unread - 1, Badge());
            Assert.Contains("messages_iv ImageView", Screen());
            lock (host.State)
            {
                // The second message is added on the backend only, so it reaches the app through
                // the next poll, which shows it in a toast and raises the badge again.
                host.State.Messages.Add(Message("MSG2-" + driver, "Toinen viesti", route.Ident));
            }
            Assert.Contains("toast: Uusi viesti: Toinen viesti", host.Shell.Do("wait 121"));
            Assert.Equal(unread, Badge());
            // The messages menu lists both messages, and closing it marks all of them read, which
            // brings the badge to 0.
            output = host.Shell.Do("menu messages");
            Assert.Contains("Uusi: 6.11.2023 09:00 Toinen viesti", output);
            Assert.Contains("6.11.2023 09:00 Viesti reitille", output);
            host.Shell.Do("tap \"Sulje\"");
            Assert.Equal(0, Badge());
        }

        [Fact]
        public void OfflineShowsStoredRoutesAndEndIsSentWhenBackOnline()
        {
            // The route is done, so ending it is the only step left.
            var route = AddRoute("Katkoreitti", done: true);
            LoginThenReceive(route);
            // The network goes off and a poll fails during the wait. The outputs of both commands
            // are joined, so the error dialog may come from either one.
            Assert.Contains("dialog: Virhe / Ei verkkoyhteyttä", host.Shell.Do("net off") + host.Shell.Do("wait 121"));
            host.Shell.Do("tap \"OK\"");
            Assert.Contains("\"Katkoreitti\"", Screen());
            TapRow("routes_recyclerview", "Katkoreitti");
            // The end time is picked as a date and a time. While offline the end cannot reach the
            // backend, so Finished is still null after the wait.
            host.Shell.Do("tap buttonSelectedRouteEnd");
            host.Shell.Do("tap datetime");
            host.Shell.Do("pick 2023-11-06");
            host.Shell.Do("pick 16:45");
            host.Shell.Do("tap \"Valmis\"");
            host.Shell.Do("wait 61");
            lock (host.State)
            {
                Assert.Null(route.Finished);
            }
            // After the network returns, the first wait reports the reconnection and the second
            // lets the stored end be sent. The expected time has zero seconds because only hours
            // and minutes were picked.
            host.Shell.Do("net on");
            Assert.Contains("toast: Yhteys palautui", host.Shell.Do("wait 61"));
            host.Shell.Do("wait 61");
            lock (host.State)
            {
                Assert.Equal("2023-11-06T16:45:00", (string)route.Finished["dt"]);
            }
        }

        [Fact]
        public void VisitNotSentOfflineIsStoredAndSentWhenBackOnline()
        {
            // The route is started but not done, and pairing visit 3 with pick-up 1 gives that
            // empty visit an action button.
            var route = AddRoute("Käyntireitti");
            lock (host.State)
            {
                route.Started = new JsonObject { ["dt"] = "2023-11-06T10:00:00" };
                route.VisitPairs.Add(new VisitPair { PickVisitId = 1, DropVisitId = 3 });
            }
            LoginThenReceive(route);
            TapRow("routes_recyclerview", "Käyntireitti");
            int row = RowIndex("selected_route_recyclerview", "TYHJÄ PAIKKA");
            // The network goes off before the action, so sending the visit fails. The visit still
            // leaves the list, but the backend has no departed record until it is resent after the
            // network returns.
            host.Shell.Do("net off");
            Assert.Contains("dialog: Purku / Aloitetaanko purku kohteessa TYHJÄ PAIKKA", host.Shell.Do($"tap selected_route_recyclerview#{row}/ListItemActionButton"));
            Assert.Contains("toast: Käyntiä TYHJÄ PAIKKA ei saatu lähetettyä", host.Shell.Do("tap \"OK\""));
            Assert.DoesNotContain("TYHJÄ PAIKKA", Screen());
            lock (host.State)
            {
                Assert.Null(route.Visits[2]["departed"]);
            }
            host.Shell.Do("net on");
            host.Shell.Do("wait 121");
            lock (host.State)
            {
                Assert.NotNull(route.Visits[2]["departed"]);
            }
        }

        [Fact]
        public void LogsAndAboutOpenFromTheDrawer()
        {
            Login();
            // Tapping the drawer footer opens the log view. Its title starts with "Log_" and its
            // text includes the routes activity's OnCreate entry.
            Assert.Contains("activity: LogsActivity", host.Shell.Do("tap txtNavFooter"));
            var screen = Screen();
            Assert.Contains("== LogsActivity — Log_", screen);
            Assert.Contains("OnCreate() - RoutesActivity", screen);
            host.Shell.Do("back");
            // The "publishments" menu item opens the about view with the version and the service
            // number.
            host.Shell.Do("menu publishments");
            screen = Screen();
            Assert.Contains("about_version TextView \"Versio ", screen);
            Assert.Contains("about_service_phone TextView \"Palvelunumero: 0201234567\"", screen);
        }

        [Fact]
        public void DeveloperItemsOfTheDrawerAreHidden()
        {
            Login();
            // The drawer lists exactly three items, and the shell reports a developer item as no
            // such menu item.
            Assert.Contains("nav_view NavigationView \"Virheraportti | Tietoja | Kirjaudu ulos\"", Screen());
            Assert.Contains("no such menu item", host.Shell.Do("menu republishMiddleware"));
        }

        [Fact]
        public void LogoutReturnsToTheLoginScreenWithTheUserOffered()
        {
            Login();
            // Logging out asks for confirmation first. After "Kyllä" the routes activity finishes,
            // the main activity opens and the username field is filled in with the driver's name.
            Assert.Contains("dialog: Varoitus / Haluatko kirjautua ulos?", host.Shell.Do("menu logout"));
            var output = host.Shell.Do("tap \"Kyllä\"");
            Assert.Contains("activity: MainActivity", output);
            Assert.Contains("finished: RoutesActivity", output);
            Assert.Contains("login_username EditText \"" + driver + "\"", Screen());
        }

        [Fact]
        public void TimedOutSessionLogsInAgain()
        {
            AddRoute("Istuntoreitti");
            Login();
            // Removing the driver's sessions on the backend makes the app's next request find no
            // session. ToList copies the keys first, because removing entries while enumerating
            // the dictionary would throw.
            lock (host.State)
            {
                foreach (var token in host.State.Sessions.Where(s => s.Value == driver).Select(s => s.Key).ToList())
                {
                    host.State.Sessions.Remove(token);
                }
            }
            // The app is expected to log in again without showing any dialog, which leaves a new
            // session for the driver and the route still listed.
            var output = host.Shell.Do("wait 121");
            Assert.DoesNotContain("dialog:", output);
            lock (host.State)
            {
                Assert.Contains(driver, host.State.Sessions.Values);
            }
            Assert.Contains("\"Istuntoreitti\"", Screen());
        }

        [Fact]
        public void ReloginWithANewPasswordReturnsToTheRoutes()
        {
            AddRoute("Salasanareitti");
            Login();
            // The password is changed as well, so the app cannot log in again by itself and asks
            // the user to. After the new password the main activity finishes without a new routes
            // activity, and the earlier route list shows again.
            lock (host.State)
            {
                host.State.Users.First(u => u.Ident == driver).Password = "uusi";
                foreach (var token in host.State.Sessions.Where(s => s.Value == driver).Select(s => s.Key).ToList())
                {
                    host.State.Sessions.Remove(token);
                }
            }
            Assert.Contains("dialog: Istunto vanheni / Istunto on vanhentunut. Kirjaudu uudelleen.", host.Shell.Do("wait 121"));
            Assert.Contains("activity: MainActivity", host.Shell.Do("tap \"Kirjaudu\""));
            host.Shell.Do("type login_password uusi");
            var output = host.Shell.Do("tap login_button");
            Assert.Contains("finished: MainActivity", output);
            Assert.DoesNotContain("activity: RoutesActivity", output);
            Assert.Contains("\"Salasanareitti\"", Screen());
        }
    }

    /// <summary>
    /// The rules the poll, ack and forget steps rest on: a route is forgotten only when the server
    /// orders it or when no poll is unacknowledged, the last poll does not name it and no end of it
    /// is pending or buffered; a route ends only when its visits are all departed and none is
    /// being sent; a pending request stops blocking after the age limit.
    /// </summary>
    [Collection("host")]
    public class DriverRulesTests
    {
        /// <summary>
        /// The manager is a shared instance, so each test removes the pending ends it added and
        /// does not block the tests that run after it.
        /// </summary>
        private readonly RequestOrderManager rom = RequestOrderManager.GetRequestOrderManager();

        public DriverRulesTests(HostFixture host)
        {
            // Only a restart is done here; these tests call the managers directly and never log
            // in.
            host.Shell.Restart();
        }

        /// <summary>
        /// Visit A is always departed, and allDeparted decides whether visit B is departed too.
        /// </summary>
        private static JsonRoute NewRoute(bool allDeparted)
        {
            return new JsonRoute
            {
                RouteIdentity = "S" + Guid.NewGuid().ToString("N").Substring(0, 9),
                RouteName = "Sääntöreitti",
                Visits = new List<JsonVisit>
                {
                    new JsonVisit { VisitId = 1, PlaceName = "A", Departed = new JsonTimedEvent { DT = "2023-11-06T11:00:00" } },
                    new JsonVisit { VisitId = 2, PlaceName = "B", Departed = allDeparted ? new JsonTimedEvent { DT = "2023-11-06T12:00:00" } : null }
                },
                VisitPairs = new List<JsonVisitPair>()
            };
        }

        /// <summary>
        /// The approval is expected to call its callback before returning; otherwise answer.Value
        /// throws InvalidOperationException.
        /// </summary>
        private static bool Approved(Action<Action<bool>> ask)
        {
            bool? answer = null;
            ask(a => answer = a);
            return answer.Value;
        }

        /// <summary>
        /// The manager type is looked up by name in the app's assembly, and the named method is
        /// invoked on the object of its static Instance property.
        /// </summary>
        private static void PollOverlap(string method, params object[] args)
        {
            var type = typeof(RequestOrderManager).Assembly.GetType("CalvaTo.Managers.PollOverlapMngr");
            var mngr = type.GetProperty("Instance").GetValue(null);
            type.GetMethod(method).Invoke(mngr, args);
        }

        [Fact]
        public void ForgetOrderedByTheServerIsApprovedAtOnce()
        {
            var route = NewRoute(true);
            // A pending end blocks a normal forget, but a forget ordered by the server (the last
            // argument true) is approved anyway.
            rom.Add2PendingRouteEnds(route);
            Assert.True(Approved(a => rom.ApproveForgetRoute(route, a, true)));
            Assert.False(Approved(a => rom.ApproveForgetRoute(route, a, false)));
            rom.RemoveFromPendingRouteEnds(route);
        }

        [Fact]
        public void ForgetWaitsForAPendingOrBufferedRouteEnd()
        {
            // The route is stored first, so the forget is approved while nothing is pending. A
            // pending end refuses it, and so does a buffered end. The last approval shows that
            // clearing the stored need-to-send flag is enough here to release the route.
            var route = NewRoute(true);
            DatabaseManager.GetDatabaseManager().UpdateOrCreateRealmRoute(route);
            Assert.True(Approved(a => rom.ApproveForgetRoute(route, a)));
            rom.Add2PendingRouteEnds(route);
            Assert.False(Approved(a => rom.ApproveForgetRoute(route, a)));
            rom.BufferEndForLater(route);
            Assert.False(Approved(a => rom.ApproveForgetRoute(route, a)));
            DatabaseManager.GetDatabaseManager().SetNeedToSendRouteEnd(route, false);
            Assert.True(Approved(a => rom.ApproveForgetRoute(route, a)));
        }

        [Fact]
        public void ForgetWaitsForAnUnackedPollAndForTheRoutesItNamed()
        {
            var route = NewRoute(true);
            // A started poll that is not yet acknowledged refuses the forget. An acknowledged poll
            // that named the route still refuses it until the routes to be fetched are cleared.
            PollOverlap("MarkPollStarted");
            Assert.False(Approved(a => rom.ApproveForgetRoute(route, a)));
            var poll = new ListOfRoutes { Routes = new List<CalvaTo.Route> { new CalvaTo.Route { RouteIdent = route.RouteIdentity } } };
            PollOverlap("MarkPollAcked", new Dictionary<string, object> { ["success"] = poll });
            Assert.False(Approved(a => rom.ApproveForgetRoute(route, a)));
            PollOverlap("ClearRoutesToBeFetched");
            Assert.True(Approved(a => rom.ApproveForgetRoute(route, a)));
        }

        [Fact]
        public void RouteEndWaitsForEveryVisitAndForVisitsBeingSent()
        {
            // A route with a visit that has not departed is refused. A fully departed route is
            // refused while one of its visits is pending, and approved once that visit is removed.
            // The approval may leave a pending end, which the cleanup removes.
            Assert.False(Approved(a => rom.ApproveEndRoutePendingOrAddNeed(NewRoute(false), a)));
            var route = NewRoute(true);
            rom.Add2PendingVisits(route, route.Visits[1]);
            Assert.False(Approved(a => rom.ApproveEndRoutePendingOrAddNeed(route, a)));
            rom.RemoveFromPendingVisits(route, route.Visits[1]);
            Assert.True(Approved(a => rom.ApproveEndRoutePendingOrAddNeed(route, a)));
            rom.RemoveFromPendingRouteEnds(route);
        }

        [Fact]
        public void PendingRequestStopsBlockingAfterTheAgeLimit()
        {
            // While its age limit is not reached, a pending R1 blocks only R1 and not R2.
            var tracker = new RequestOrderManager.PendingRequestTracker<string>();
            tracker.Add2PendingRequests("R1");
            Assert.False(tracker.ApproveNextStepRequest("R1"));
            Assert.True(tracker.ApproveNextStepRequest("R2"));
            long limit = RequestOrderManager.mAgeLimit;
            try
            {
                // With a limit of -1 every entry counts as too old, so R1 is approved and the
                // tracker ends up clean. The limit is static, so finally restores it for the other
                // tests.
                RequestOrderManager.mAgeLimit = -1;
                Assert.True(tracker.ApproveNextStepRequest("R1"));
                Assert.True(tracker.IsClean());
            }
            finally
            {
                RequestOrderManager.mAgeLimit = limit;
            }
        }
    }
}
