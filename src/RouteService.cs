using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using AndroidX.LocalBroadcastManager.Content;
using CalvaTo.NLog;
using Newtonsoft.Json;

namespace CalvaTo
{
    /// <summary>
    /// What RoutesActivity.StartService hands to RouteService as the "notification" extra: the
    /// action ("visit"), the visit and its route, and the failed visits stored before it.
    /// </summary>
    public class ServiceNofication
    {
        public bool PreserveVisitFields { get; set; }
        public string Action { get; set; }
        public JsonVisit Visit { get; set; }
        public JsonRoute Route { get; set; }
        public List<JsonFailedVisit> FailedVisitsJson { get; set; }
    }

    /// <summary>
    /// Sends a visit in the background. A visit the backend did not take is stored as a failed
    /// visit, which RoutesActivity sends again; the result is broadcast to RouteReceiver.
    /// </summary>
    [Service]
    public class RouteService : Service
    {
        public const string BroadcastAction = "brarolix.driver.action";
        private readonly LoggerClass logger = new LoggerClass();

        public override Android.OS.IBinder OnBind(Intent intent) => null;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            var notification = JsonConvert.DeserializeObject<ServiceNofication>(intent.GetStringExtra("notification"));
            if (notification?.Action == "visit")
            {
                SendVisit(notification, startId);
            }
            else
            {
                logger.Log(Level.WARN, $"RouteService - unknown action {notification?.Action}");
                StopSelf(startId);
            }
            return StartCommandResult.NotSticky;
        }

        /// <summary>
        /// A visit of a route whose earlier visits wait among the failed ones counts as already
        /// failed, so it waits too while the route's start is pending; such a visit is stored as
        /// failed without a reply. The reply comes to VisitSent once the request is answered.
        /// </summary>
        private async void SendVisit(ServiceNofication n, int startId)
        {
            try
            {
                bool alreadyFailed = n.FailedVisitsJson?.Any(f => f.RouteId == n.Route.RouteIdentity) == true;
                await RoutesManager.GetRoutesManager().SendRouteVisited(n.Visit, n.Route, result => VisitSent(n, result, startId), alreadyFailed);
            }
            catch (Exception ex)
            {
                Utils.Log(ex, "RouteService - SendVisit()");
            }
        }

        /// <summary>
        /// A visit the backend did not take is stored as a failed visit; a route-access-sequence
        /// problem counts as sent, as the next poll brings the route's state.
        /// </summary>
        private void VisitSent(ServiceNofication n, Dictionary<string, object> result, int startId)
        {
            var problem = JsonProblem.FromResultDictionary(result);
            bool sent = result.ContainsKey("success") || problem?.Type == "tag:zaldazo.fi,2017:BrarolixMobile/problem/route-access-sequence";
            if (!sent)
            {
                DatabaseManager.GetDatabaseManager().WriteFailedVisitToDatabase(new RealmFailedVisit()
                {
                    ID = Guid.NewGuid().ToString(),
                    Visit = JsonConvert.SerializeObject(n.Visit),
                    Route = JsonConvert.SerializeObject(n.Route),
                    RouteId = n.Route.RouteIdentity,
                    VisitId = n.Visit.VisitId.Value
                });
                logger.Log(Level.DEBUG, "RouteService - SendVisit(): FailedVisit saved to database");
            }
            var done = new Intent(BroadcastAction);
            done.PutExtra("routeIdent", n.Route.RouteIdentity);
            done.PutExtra("placeName", n.Visit.PlaceName);
            done.PutExtra("sent", sent);
            LocalBroadcastManager.GetInstance(this).SendBroadcast(done);
            StopSelf(startId);
        }
    }
}
