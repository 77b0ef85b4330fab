/*
 * Coordinates backend route polling with route-forget requests so that a route is not forgotten
 * after a poll has announced it but before its data has arrived. MarkPollStarted raises a flag.
 * MarkPollAcked stores the route idents named in the poll result, lowers the flag and asks the
 * current routes activity to retry pending forgets. CheckIfCanForget is the gate: it refuses while
 * a poll is unacked or while the route is still listed. MarkRoutesReceived removes idents as
 * fetched routes come in.
 */
using CalvaTo.JsonModels;
using CalvaTo.NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using static CalvaTo.Managers.PrinterManager;

namespace CalvaTo.Managers
{
    class PollOverlapMngr
    {
        static PollOverlapMngr instance;
        public static PollOverlapMngr Instance { get { return GetPollOverlapMngr(); } }
        /// <summary>
        /// Idents announced by the last acked poll that have not yet appeared in a fetch response.
        /// </summary>
        private List<string> RoutesToBeFetched = new List<string>();

        private PollOverlapMngr() { }

        public static PollOverlapMngr GetPollOverlapMngr()
        {
            instance = (instance == null) ? new PollOverlapMngr() : instance;
            return instance;
        }

        public bool UnackedOnGoingPoll { get; set; }
        public void MarkPollStarted()
        {
            this.UnackedOnGoingPoll = true;
        }
        public void MarkPollAcked(Dictionary<string, object> pollResult)
        {
            CheckAcked(pollResult);
            this.UnackedOnGoingPoll = false;
            // Runs after the flag is lowered, so forgets retried here can pass the unacked-poll
            // check.
            RoutesActivity.CurrentRoutesAct?.TrySendRouteForgets();
        }

        private void CheckAcked(Dictionary<string, object> pollResult)
        {
            // The indexer throws if the result has no "success" entry; a null entry or an empty
            // route list resets the pending list to empty.
            ListOfRoutes routes = (ListOfRoutes)pollResult["success"];
            if( routes != null && routes.Routes != null && routes.Routes.Count > 0)
            {
                RoutesToBeFetched = (from r in routes.Routes select r.RouteIdent).ToList<string>();
            }
            else
            {
                RoutesToBeFetched = new List<string>();
            }
        }

        public bool CheckIfCanForget(string routeIdent, Action cancelForget)
        {
            // In this case cancelForget is not called, unlike the pending-route case below.
            if (this.UnackedOnGoingPoll)
            {
                Utils.Log(Level.WARN, "Cancelling forget due to UnackedOnGoingPoll");
                return false;
            }
            // Example: a poll announced routes A and B, so forgetting A is cancelled through
            // cancelForget until a fetch response containing A removes it.
            if(RoutesToBeFetched.Contains(routeIdent))
            {
                Utils.Log(Level.WARN, $"Cancelling forget due RoutesToBeFetched.Contains({routeIdent})");
                cancelForget();
                return false;
            }
            return true;
        }

        public void ClearRoutesToBeFetched()
        {
            Utils.Log(Level.INFO, "RoutesToBeFetched cleared");
            RoutesToBeFetched.Clear();
        }

        public void MarkRoutesReceived(JsonModels.FetchRoutesVPResponse sortedRoutes)
        {
            foreach (var r in sortedRoutes.JsonRoutes)
            {
                // List.Remove drops only the first matching entry, so an ident the poll listed
                // twice must be matched twice before forgets for it pass.
                RoutesToBeFetched.Remove(r.RouteIdentity);
            }
            foreach (var r in sortedRoutes.JsonRoutesToForget)
            {
                RoutesToBeFetched.Remove(r.RouteIdentity);
            }
        }

        public bool UnfinishedRouteForget { get; set; }
        public void MarkForgetStarted()
        {
            this.UnfinishedRouteForget = true;
        }
        public void MarkForgetEnded()
        {
            this.UnfinishedRouteForget = false;
        }

    }
}
