using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static CalvaTo.NLog.Level;

namespace CalvaTo.Managers
{
    public class RequestOrderManager
    {
        /// <summary>
        /// Simple language : certain requests that can be pending subsequently are grouped. These groups are handled independently.
        /// It should be possible to end a route even though there is one route that cannot send the start,
        /// visits, and all failed visits are added to the end route's preconditions.
        /// These constitute like wait list.
        /// After one visit is done, it also checks that the next is approved.
        /// This class pretty much manages the order of next possible steps. And does not do anything else
        /// </summary>
        public static long mAgeLimit = new System.TimeSpan(0, 5, 0).Ticks;

        private static RequestOrderManager Instance;

        internal bool CleanState()
        {
            return mCleanState;
        }


        /// <summary>
        /// This checks if all pending requests, buffered route steps and failed visits are cleared.
        /// </summary>
        public void CheckCleanState()
        {
            bool startTrackerClean = StartTracker.IsClean();
            bool endTrackerClean = EndTracker.IsClean();
            bool visitsTrackerClean = VisitTracker.IsClean();

            bool needsClean = CheckNeedsClean();

            // Stays false if the database lookup returns null, so a failed read never reports a
            // clean state.
            bool failedVisitsClean = false;
            // The Realm query runs on the database handler thread; the tenth-of-a-minute limit,
            // 10000, is passed through to that helper.
            Utils.RunOnHandlerThread(() =>
            {
                var fails = mDB.GetAllFailedVisits();
                failedVisitsClean = fails != null && fails.Count() == 0;
            }, mDB, 10000);

            // Clean only when no start, end or visit send is pending, no route carries a buffered
            // start, end or forget flag, and no failed visit is stored.
            mCleanState = startTrackerClean && endTrackerClean && visitsTrackerClean && !needsClean && failedVisitsClean;
        }



        /// <summary>
        /// Reports true if any stored route still has a start, end or forget flag set that has not
        /// yet been sent.
        /// </summary>
        private bool CheckNeedsClean()
        {
            bool needsClean = false;
            var rs = mDB.AllRoutes();

            if (rs != null)
            {
                Utils.RunOnHandlerThread(() =>
                {
                    needsClean = rs
                    .Where(r => r.NeedToRouteForget || r.NeedToSendRouteEnd || r.NeedToSendRouteStarted)
                    .Count() != 0;
                }, mDB, 10000);
            }

            return needsClean;
        }


        #region PendingRequestTracker
        private IDatabaseManager mDB = DatabaseManager.GetDatabaseManager();
        private bool mCleanState = true;

        public class PendingRequestTracker<T>
        {
            private Dictionary<T, long> mPendingRequests = new Dictionary<T, long>();

            public bool IsClean()
            {
                return mPendingRequests.Where(kvp => true).Count() == 0;
            }

            public void Add2PendingRequests(T key)
            {
                // Re-adding a key keeps its first timestamp, so repeated sends do not extend the
                // age window.
                if (!mPendingRequests.Keys.Contains(key))
                    mPendingRequests.Add(key, System.DateTime.Now.Ticks);
            }

            public void RemoveFromPendingRequests(T key)
            {
                if (mPendingRequests.ContainsKey(key))
                    mPendingRequests.Remove(key);
                // Each removal also drops every entry older than mAgeLimit, so stale keys are
                // cleared only when some request completes.
                RemoveOlds();
            }

            public bool ApproveNextStepRequest(T key)
            {
                try
                {
                    if (mPendingRequests.Keys.Contains(key))
                    {
                        // A request older than mAgeLimit (five minutes, as ticks) no longer
                        // blocks: the entry is dropped and the next step is approved, so a lost
                        // response cannot hold the route forever.
                        if (System.DateTime.Now.Ticks - mPendingRequests[key] > mAgeLimit)
                        {
                            mPendingRequests.Remove(key); //If has been too long, its safe to pass
                            return true; //Handler must make sure to send the vital requests first, re send_faileds and pending_starts
                        }
                        else
                            return false;
                    }
                    return true;
                }
                catch (KeyNotFoundException e)
                {
                    Utils.Log(e);
                    return true;
                }
            }

            /// <summary>
            /// Approves only when no pending key matches the comparer; unlike the keyed overload,
            /// it never expires or removes entries.
            /// </summary>
            public bool ApproveNextStepRequest(System.Func<T, bool> comparer)
            {
                return mPendingRequests.Where(kvp => comparer.Invoke(kvp.Key)).Count() == 0;
            }

            private void RemoveOlds()
            {
                foreach (KeyValuePair<T, long> kvp in mPendingRequests.Where(kvp => DateTime.Now.Ticks - kvp.Value > mAgeLimit).ToList())
                {
                    mPendingRequests.Remove(kvp.Key);
                }
            }

        }
        #endregion

        #region Request Trackers
        public PendingRequestTracker<string> StartTracker = new PendingRequestTracker<string>(); //no extra identity mechanism for start requests, route id only
        public PendingRequestTracker<Tuple<string, int>> VisitTracker = new PendingRequestTracker<Tuple<string, int>>();
        public PendingRequestTracker<string> EndTracker = new PendingRequestTracker<string>();
        #endregion


        private RequestOrderManager() { }

        public static RequestOrderManager GetRequestOrderManager()
        {
            // Lazily created singleton; the check and assignment are not synchronized.
            Instance = Instance != null ? Instance : new RequestOrderManager();
            return Instance;
        }




        /// <summary>
        /// The buffered flag is set on both the in-memory route and the database row, so it
        /// survives a restart and is picked up by CheckNeedsClean.
        /// </summary>
        public void BufferStartForLater(JsonRoute selectedRoute)
        {
            mCleanState = false;
            selectedRoute.NeedToSendRouteStarted = true;
            mDB.SetNeedToSendRouteStarted(selectedRoute, true);
        }

        public void BufferEndForLater(JsonRoute selectedRoute)
        {
            mCleanState = false;
            selectedRoute.NeedToSendRouteEnd = true;
            mDB.SetNeedToSendRouteEnd(selectedRoute, true);
            // The route is taken off the pending ends so the buffered end can be sent as soon as
            // the connection returns, instead of waiting on the age limit.
            RemoveFromPendingRouteEnds(selectedRoute); //Removes route from pendingEnds, because we want to send it as it receives connection
        }

        public void BufferForgetForLater(JsonRoute selectedRoute)
        {
            mCleanState = false;
            selectedRoute.NeedToRouteForget = true;
            mDB.SetNeedToRouteForget(selectedRoute, true);
        }



        public void Add2PendingRouteStarts(JsonRoute jr)
        {
            StartTracker.Add2PendingRequests(jr.RouteIdentity);
        }

        public void RemoveFromPendingRouteStarts(JsonRoute jr)
        {
            StartTracker.RemoveFromPendingRequests(jr.RouteIdentity);
        }

        public void Add2PendingVisits(JsonRoute jr, JsonVisit jv)
        {
            VisitTracker.Add2PendingRequests(new Tuple<string, int>(jr.RouteIdentity, jv.VisitId.Value));
        }
        public void Add2PendingVisits(string jrId, int jvId)
        {
            VisitTracker.Add2PendingRequests(new Tuple<string, int>(jrId, jvId));
        }

        public void RemoveFromPendingVisits(JsonRoute jr, JsonVisit jv)
        {
            VisitTracker.RemoveFromPendingRequests(new Tuple<string, int>(jr.RouteIdentity, jv.VisitId.Value));
            CheckCleanState();
        }

        public void Add2PendingRouteEnds(JsonRoute jr)
        {
            EndTracker.Add2PendingRequests(jr.RouteIdentity);
            CheckCleanState();
        }

        public void RemoveForgetFromDb(JsonRoute jr)
        {
            jr.NeedToRouteForget = false;
            mDB.SetNeedToRouteForget(jr, false);
        }

        public void RemoveFromPendingRouteEnds(JsonRoute jr)
        {
            EndTracker.RemoveFromPendingRequests(jr.RouteIdentity);
            CheckCleanState();
        }


        /// <summary>
        /// Approve route end when it has no failed visits, no unvisited visits and no pending visit sends; the result action is called
        /// </summary>
        /// <param name="endingRoute"></param>
        /// <param name="HandleApproveResult"></param>
        public void ApproveEndRoutePendingOrAddNeed(JsonRoute endingRoute, System.Action<bool> HandleApproveResult = null)
        {
            bool noSends = mDB.GetAllFailedVisitsJson()
                .Where(jf => jf.RouteId == endingRoute.RouteIdentity)
                .Count() == 0;

            // Any visit without a Departed time blocks the end, so a route with unvisited stops
            // can only be buffered, not ended.
            bool allVisited = endingRoute.Visits.Where(v => v.Departed == null).Count() == 0; //We want every visit to be visited!

            // The visit tracker is keyed by (route id, visit id), so this checks for any pending
            // visit send that belongs to the ending route, whatever its visit id.
            bool freeToEnd = VisitTracker.ApproveNextStepRequest((rvp) => rvp.Item1 == endingRoute.RouteIdentity);
            bool approved = noSends && allVisited && freeToEnd;

            if (approved)
            {
                // Marking the end as pending here means later forget requests for this route are
                // refused until the end response removes it or it ages out.
                EndTracker.Add2PendingRequests(endingRoute.RouteIdentity);
            }

            HandleApproveResult.Invoke(approved);
        }


        public void ApproveForgetRoute(JsonRoute jr, System.Action<bool> HandleApproveResult = null, bool fromServer = false)
        {
            // A forget ordered by the server is approved at once, skipping the poll overlap and
            // pending end checks.
            if (fromServer)
            {
                HandleApproveResult.Invoke(true);
                return;
            }

            if (!PollOverlapMngr.Instance.CheckIfCanForget(jr.RouteIdentity, () => { }))
            {
                HandleApproveResult.Invoke(false);
                return;
            }

            bool isNotEndingPending = EndTracker.ApproveNextStepRequest(jr.RouteIdentity);
            // A route with a buffered, unsent end cannot be forgotten until that end has gone out.
            bool canCleanupOldPolls = !mDB.GetNeedToSendRouteEnd(jr);
            HandleApproveResult.Invoke(isNotEndingPending && canCleanupOldPolls);
        }

        /// <summary>
        /// Route start must be done first; an already failed visit is stored as failed while the start is pending
        /// </summary>
        internal async Task ApproveVisitSendPendingOrAddToFaileds(JsonVisit visit, JsonRoute route, System.Func<bool, Task> HandleApproveResult, bool alreadyFailed)
        {
            RealmRoute sRoute = mDB.GetRoute(route);
            await DoApproveVisitSendPendingOrAddToFaileds(visit, route, sRoute, HandleApproveResult, alreadyFailed);
        }

        private async Task DoApproveVisitSendPendingOrAddToFaileds(JsonVisit visit, JsonRoute route, RealmRoute rr, Func<bool, Task> handleApproveResult, bool alreadyFailed)
        {
            if (rr == null) Utils.Log(ERROR, "RequestOrderManager- ApproveVisitSendPendingOrAddToFaileds, null route");

            bool isNotStartingPending = StartTracker.ApproveNextStepRequest(route.RouteIdentity);

            try
            {
                // A visit is stored as failed only when both the route start is still pending
                // within the age limit and the caller says the visit already failed; every other
                // case is approved for sending.
                if (!isNotStartingPending && alreadyFailed)
                {
                    AddNewFailedVisit(visit, route);
                    await handleApproveResult.Invoke(false); //Aappend to failed visits, don't send
                }
                else
                {
                    // This result task is not awaited, so the send callback may still be running
                    // when this method returns.
                    handleApproveResult.Invoke(true); //Send
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void AddNewFailedVisit(JsonVisit visit, JsonRoute route)
        {
            // The latest stored visit data is serialized, so the failed entry holds what was last
            // saved rather than the caller's copy.
            visit = mDB.GetLatestVisitData(visit);
            RealmFailedVisit rfv = new RealmFailedVisit() //Save failed visit to database
            {
                ID = System.Guid.NewGuid().ToString(),
                Visit = Newtonsoft.Json.JsonConvert.SerializeObject(visit),
                Route = Newtonsoft.Json.JsonConvert.SerializeObject(route),
                RouteId = route.RouteIdentity,
                VisitId = visit.VisitId.Value
            };
            mDB.WriteFailedVisitToDatabase(rfv);
            Utils.Log(DEBUG, "RouteService - SendVisit(): FailedVisit saved to database");
        }
    }
}
