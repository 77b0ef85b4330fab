/*
 * Checks that routes survive a trip through the database manager. Each route is built from the
 * backend's state, serialized, and parsed into a JsonRoute with its action events set, as the app
 * receives it. It is then created or updated, its visits and packages are written, and it is read
 * back from storage. Every test shares the "host" fixture, and the constructor clears the
 * database, so each test starts from an empty store. The tests cover JSON equality after storage,
 * what an update keeps, removal on cancel, and the order of the failed-visit queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.StandIn;
using Newtonsoft.Json;
using Xunit;

namespace CalvaTo.Tests
{
    [Collection("host")]
    public class DatabaseTests
    {
        private readonly HostFixture host;
        /// <summary>
        /// Not readonly, because it is assigned inside the lambda that runs on the main thread.
        /// </summary>
        private IDatabaseManager db;

        public DatabaseTests(HostFixture host)
        {
            this.host = host;
            // The app opens the database on the main thread, which then runs its calls.
            Device.RunAndSettle(() => db = DatabaseManager.GetDatabaseManager());
            // Clearing here is what lets the tests assert exact counts, such as a single route.
            db.ClearDatabase();
        }

        /// <summary>
        /// Route i as the backend replacement serves it, with the action events RoutesActivity sets.
        /// </summary>
        private JsonRoute Route(int i)
        {
            var s = host.State;
            // System.Text.Json with the backend's own options produces the JSON the server would
            // send. Newtonsoft then reads it into a JsonRoute the way the app does.
            var json = System.Text.Json.JsonSerializer.Serialize(global::Backend.Api.RouteReply(s, s.Routes[i]), global::Backend.State.Options);
            // SetActionEvents works on a list, so the one route is wrapped and index 0 takes it
            // back out.
            return new DataParser().SetActionEvents(new List<JsonRoute> { JsonConvert.DeserializeObject<JsonRoute>(json) })[0];
        }

        /// <summary>
        /// As RoutesActivity.SaveRoutesToDatabase does.
        /// </summary>
        private JsonRoute Save(JsonRoute jr)
        {
            db.UpdateOrCreateRealmRoute(jr);
            db.WriteVisitsAndPackagesToRoute(jr);
            // The route returned is rebuilt from storage, so the assertions test what was stored
            // rather than the object passed in.
            return db.GetJsonRoute(jr);
        }

        [Fact]
        public void RouteIsStoredAndReadBackAsJson()
        {
            var sent = Route(0);
            var back = Save(sent);
            // The stored route has empty lists where the backend sent none, and cancel false.
            Func<JsonRoute, string> json = r => JsonConvert.SerializeObject(r).Replace(":null", ":[]").Replace(",\"cancel\":false", "");
            Assert.Equal(json(sent), json(back));
            // Eight is the total number of planned packages over every visit pair of route 0 in
            // the data file.
            Assert.Equal(8, back.VisitPairs.Sum(p => p.planPkgs.Count));
            // Action events are compared on their own, visit by visit and in visit order.
            Assert.Equal(sent.Visits.Select(v => v.ActionEvent), back.Visits.Select(v => v.ActionEvent));
        }

        [Fact]
        public void UpdateKeepsTheRouteItsStartAndScans()
        {
            var first = Save(Route(1));
            first.Started = new JsonTimedEvent { DT = "2023-11-06T08:05:00" };
            db.SetRouteStarted(first);
            var pkg = first.VisitPairs[0].planPkgs[0];
            pkg.Scanned = true;
            db.SetPackageScanned(pkg);

            // A fresh copy from the backend has no start event and no scan flags. Removing index 1
            // leaves only the scanned package in pair 0.
            var update = Route(1);
            update.RouteName = "Tampere jakelu 2";
            update.VisitPairs[0].planPkgs.RemoveAt(1);
            var back = Save(update);

            // The single stored route keeps the first save's ID, so the update matched the
            // existing record instead of adding a second one.
            Assert.Equal(first.DBGuidId, Assert.Single(db.AllRoutes()).ID);
            Assert.Equal("Tampere jakelu 2", back.RouteName);
            Assert.Equal("2023-11-06T08:05:00", back.Started.DT);
            Assert.True(Assert.Single(back.VisitPairs[0].planPkgs).Scanned);
        }

        [Fact]
        public void CancelledRouteIsRemovedWithAllItHolds()
        {
            Save(Route(1));
            // Counts the packages of route 1 alone, before route 0 adds its own.
            var kept = db.AllPkgs().Count;
            Save(Route(0));
            // The cancel message carries only the ident and cancel true.
            db.UpdateOrCreateRealmRoute(JsonConvert.DeserializeObject<JsonRoute>("{\"ident\":\"0611230294\",\"cancel\":true}"));
            Assert.Equal("0611230300", Assert.Single(db.AllRoutes()).RouteIdentity);
            Assert.Equal(2, db.AllVisits().Count);
            Assert.Single(db.AllVisitsPairs());
            Assert.Equal(kept, db.AllPkgs().Count);
        }

        [Fact]
        public void FailedVisitsWaitInOrderAndGetTheirScansBack()
        {
            var jr = Save(Route(1));
            var pick = jr.Visits[0];
            var pkg = jr.VisitPairs[0].planPkgs[0];
            pkg.Scanned = true;
            db.SetPackageScanned(pkg);
            // The latest visit data is serialized once and reused as the payload of all three
            // queue entries.
            var sent = JsonConvert.SerializeObject(db.GetLatestVisitData(pick));
            foreach (var id in new[] { "a", "b", "a" })
            {
                db.WriteFailedVisitToDatabase(new RealmFailedVisit { ID = id, RouteId = jr.RouteIdentity, VisitId = id == "a" ? pick.VisitId.Value : 1, Visit = sent, Route = "{}" });
            }

            var queued = db.GetAllFailedVisitsJson();
            // Writing "a" twice leaves one entry, which stays ahead of "b".
            Assert.Equal("a b", string.Join(" ", queued.Select(q => q.Guid)));
            // AddScans2FailedVisit puts the scanned packages back onto the stored visit, so the
            // one package scanned above comes back.
            var visit = DataParser.AddScans2FailedVisit(JsonConvert.DeserializeObject<JsonVisit>(queued[0].Visit));
            Assert.Equal(pkg.PackageIdentity, Assert.Single(visit.Packages).PackageIdentity);
            db.RemoveFailedVisitFromDatabase(queued[0]);
            Assert.Equal("b", Assert.Single(db.GetAllFailedVisitsJson()).Guid);
        }
    }
}
