/*
 * Sends route-related requests to the backend and applies their results on the device: polling and
 * acknowledging routes, fetching and acknowledging route lists, reporting route status, forgetting
 * and republishing routes, and reporting visited stops. A single instance is handed out through
 * GetRoutesManager, wrapped in a proxy behind IRoutesManager. A stop visit starts in
 * SendPlaceVisitedRequest, which marks it pending, stamps its departure and hands it to a service.
 * SendRouteVisited sends a visit once RequestOrderManager approves it and then removes the pending
 * mark. The nested presentation class groups a route's visits into pickup visits and their drop
 * visits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AndroidX.AppCompat.App;
using System.Linq;
using CalvaTo.JsonModels;
using CalvaTo.BackendConnection;
using CalvaTo.NLog;
using CalvaTo.utils;

using System.Net.Http;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Widget;
using CalvaTo.BackendConnection.Parser;
using CalvaTo.BackendConnection.Sender;
using CalvaTo.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaTo
{
    public class RoutesManager : MarshalByRefObject, IRoutesManager
    {

        private static IRoutesManager routesManager = null;
        private AppCompatLogger applogger = new AppCompatLogger();
        private RequestOrderManager mRequestMngr = RequestOrderManager.GetRequestOrderManager();

        private RoutesManager()
        {
        }

        public static IRoutesManager GetRoutesManager()
        {
            // Creates the instance on the first call and returns the same proxy-wrapped one
            // afterwards; errorNotify is passed as null.
            routesManager = routesManager != null ? routesManager : ProxyWrapper<IRoutesManager>.Wrap(new RoutesManager(), errorNotify: null);
            return routesManager;
        }

        //Send all routes to backend, which are about to be send
        public async Task<Dictionary<string, System.Object>> SendPollRequestAsync()
        {
            // The poll result is returned as given; a null result is only logged, so callers must
            // handle null.
            PollRequest pr = new PollRequest("DRIVER_APP");
            
            var result = await pr.SendPollRequest();
            if (result == null)
            {
                applogger.Log(Level.ERROR, "SendPollRequest - Could not get routes from remote.");

            }

            return result;
        }
        //Handle return of sending all routes to backend
        public async Task<Dictionary<string, System.Object>> SendPollAckAsync(ListOfRoutes routes)
        {
            // StubDataManager.CheckPollAckActions runs on the routes before the acknowledgement is
            // built. Success means a result with a "success" key, and the result is returned
            // either way.
            applogger.Log(Level.DEBUG, "************************************************");
            StubDataManager.CheckPollAckActions(routes);
            SendPollAckRequest sar = new SendPollAckRequest(routes);
            var result = await sar.SendPollAckHttpClient();

            if (result != null && result.ContainsKey("success"))
            {
                applogger.Log(Level.DEBUG, "Poll - ackPoll send succesfully.");
            }
            else
            {
                applogger.Log(Level.ERROR, "Poll - ackPoll FAILED!");
            }

            return result;
        }

        //Send routes request to backend
        public async Task<Dictionary<string, System.Object>> GetRoutesAsync(ListOfRoutes routes)
        {
            Dictionary<string, System.Object> result = new Dictionary<string, System.Object>();
            var response = new FetchRoutesVPResponse();
          
            // The backend base address comes from the CALVATO_BACKEND environment variable, with a
            // built-in default, followed by the get-routes action path.
            var r_url = (Environment.GetEnvironmentVariable("CALVATO_BACKEND") ?? "https://backend.example:15214/mob/") + Constants.actionGetRoutes;

            var r = GenericJsonRequest<FetchRoutesVPResponse>.GetUnWrappedRequest();
            var getListOfRoutes = routes.ToGet();

            // The status code is not inspected: success is decided only by whether a response
            // model was parsed, which is then stored under "success". On failure an empty
            // dictionary is returned.
            var (code, dataModel)  = await r.MakeJsonPostRequest<GetListOfRoutes>(r_url, getListOfRoutes);

            if (dataModel != null)
            {
                Utils.Log(Level.DEBUG, "RoutesManager - GetRoutes(): SUCCESS!");
                response = dataModel;
               
                Utils.LogReceivedRouteResp(response);
                result.Add("success", response);
            }
            else
            {
                Utils.Log(Level.ERROR, "RoutesManager - getRoutes(): FAILED!");
            }


            return result;
        }

        //Send route status
        public async Task<Dictionary<string, System.Object>> SendRouteStatus(JsonRoute route)
        {
            // Returns the request result unchanged; null marks failure.
            RouteStatusRequest rsr = new RouteStatusRequest(route);
            var result = await rsr.SendRouteStatus();

            if (result != null)
            {
                applogger.Log(CalvaTo.NLog.Level.DEBUG, "SendRouteStatus() - SUCCESS! To send status.");
               
            }
            else
            {
                applogger.Log(Level.ERROR, "SendRouteStatus() - FAILED! To send status.");
               
            }



            return result;
        }

        //Send forget route request
        public async Task<Dictionary<string, System.Object>> ForgetRoutes(List<JsonRoute> routes)
        {
            ForgetRouteRequest rsr = new ForgetRouteRequest(routes);
            var result = await rsr.ForgetRoute();
            // Success means a "success" key; the result is returned either way.
            if (result.ContainsKey("success"))
            {
                applogger.Log(Level.DEBUG, "ForgetRoute - Route forget, OK.");
            }
            else
            {
                applogger.Log(Level.ERROR, "ForgetRoute - Route forget, FAILED!");
            }

            return result;
        }

        //Send Get routes ack request to backend

        public async Task<bool> SendGetRoutesAck(FetchRoutesVPResponse routes)
        {
            // Returns true only when the result holds "success". An "error" problem or an
            // "exception" entry is logged, and any thrown exception is caught, logged and yields
            // false.
            bool success = false;
            try
            {
                SendGetRoutesAckRequest srar = new SendGetRoutesAckRequest(routes);
                var result = await srar.SendRoutesAckHttpClient();
                if (result.ContainsKey("success"))
                {
                    success = true;
                    applogger.Log(Level.DEBUG, "SendRoutesAck() - Routes ack request success");
                }
                else if (result.ContainsKey("error"))
                {
                    var problem = (JsonProblem)result["error"];
                    string msg = "RoutesManager - SendRoutesAck(): Failed! Status: " + problem.Status + ", reason: " + problem.Title;
                    applogger.Log(Level.ERROR, msg);
                }
                else if(result.ContainsKey("exception"))
                {
                    applogger.Log(Level.ERROR, result["exception"].ToString());
                }
            }
            catch (Exception ex)
            {
                string msg = "SendRoutesAck() - failed with exception: {0}" + ex.ToString();
                applogger.Log(Level.ERROR, msg);
            }


            return success;
        }


        //Send Visits info about stop to backend
        public async Task SendRouteVisited(JsonVisit visitedStop, JsonRoute selectedRoute, Action<Dictionary<string, System.Object>> resultHandler, bool alreadyFailed = false)
        {
            Dictionary<string, System.Object> result = new Dictionary<string, System.Object>();
            try
            {
                // Hands the visit to RequestOrderManager, which decides through the callback
                // whether it may be sent now; alreadyFailed is passed through to that decision.
                await RequestOrderManager
                    .GetRequestOrderManager()
                    .ApproveVisitSendPendingOrAddToFaileds(visitedStop, selectedRoute,async approval =>
                    {
                        // When approval is refused the callback returns here, so no request is
                        // sent and resultHandler is not called.
                        if (!approval) { return; }
                        try
                        {
                            var rvr = new RouteVisitRequest(visitedStop, selectedRoute);
                            result = await rvr.SendRouteVisitRequest();

                            // Only a "success" entry triggers the follow-up steps; any other
                            // result is logged as failed and still passed to resultHandler.
                            if (result.TryGetValue("success", out var success))
                            {


                                // Each enough-exception with a non-empty instruction gets its own
                                // non-cancelable dialog on the UI thread of the current
                                // RoutesActivity, closed only by its button.
                                if (success is RouteVisitResponse routeVisitResponse){
                                    var exs = routeVisitResponse.EnoughExceptions;
                                    if (exs != null)
                                    {
                                        foreach (var enoughException in exs)
                                        {
                                            if (enoughException?.Instruction?.Count() > 0)
                                            {
                                                RoutesActivity.Current.RunOnUiThread(() => {
                                                
                                                    var dialogBuilder = new Android.App.AlertDialog.Builder(RoutesActivity.Current);
                                                    dialogBuilder.SetCancelable(false);
                                                    dialogBuilder.SetMessage(enoughException.Instruction);
                                                    dialogBuilder.SetPositiveButton(RoutesActivity.Current.Resources.GetString(Resource.String.route_select_dialog_exit), delegate
                                                    {
                                                    });

                                                    dialogBuilder.Create().Show();
                                                });
                                            }
                                        }
                                    }
                                }
                                
                                // After a successful visit, the packages attached to the stop's
                                // load unit are cleared in the database.
                                DatabaseManager.GetDatabaseManager().ClearLoadUnitAllAttachedPackages(visitedStop, selectedRoute);
                                applogger.Log(CalvaTo.NLog.Level.DEBUG, $"SendRouteVisited() - Send visit: {visitedStop.PlaceName} success");
                            }
                            else
                            {
                                applogger.Log(Level.ERROR, $"SendRouteVisited() - Send visit: {visitedStop.PlaceName} FAILED!");
                            }
                        }
                        catch (Exception ex)
                        {
                            string msg = "SendRouteVisited() - failed with exception: {0}" + ex.ToString();
                            applogger.Log(CalvaTo.NLog.Level.ERROR, msg);
                        }
                        finally
                        {
                            // The pending mark is removed whether the send succeeded, failed or
                            // threw. resultHandler then gets the result, which stays an empty
                            // dictionary if the request threw before returning.
                            RequestOrderManager.GetRequestOrderManager().RemoveFromPendingVisits(selectedRoute, visitedStop);
                        }
                        resultHandler(result);
                    }, alreadyFailed);
            }
            catch (Exception ex)
            {
                string msg = "SendRouteVisited() - failed with exception: {0}" + ex.ToString();
                applogger.Log(CalvaTo.NLog.Level.ERROR, msg);
                
            }
            finally
            {
                // Also removes the pending mark when approval is refused or the approval call
                // itself throws.
                RequestOrderManager.GetRequestOrderManager().RemoveFromPendingVisits(selectedRoute, visitedStop);
            }

        }



        /// <summary>
        /// Returns true once the visit is marked pending, its departure time and location are
        /// stamped, its state is saved and the service is started with "visit"; any exception is
        /// logged and returns false.
        /// </summary>
        public bool SendPlaceVisitedRequest(JsonVisit visitedStop, JsonRoute selectedRoute, RoutesActivity act)
        {
            try
            {

                        // The pending mark comes first so the visit is already tracked when the
                        // service starts; SendRouteVisited removes it.
                        RequestOrderManager.GetRequestOrderManager().Add2PendingVisits(selectedRoute, visitedStop) ;

                visitedStop.Departed = new JsonTimedEvent();
                var dtnow = Utils.GetDateNow();
                visitedStop.Departed.DT = dtnow;
                Utils.HandleLocation(visitedStop.Departed, "Wgs84");
                // The stamped departure is saved to the database before the service starts, so the
                // stored state already shows the stop as departed.
                SaveVisitStateToDb(visitedStop);

                act.StartService(visitedStop, selectedRoute, "visit");
                return true;
            }
            catch (Exception ex)
            {
                applogger.Log(Level.ERROR, $"RoutesManager - SendPlaceVisitedRequest() {ex.Message}");
                Utils.Log(ex);
            }

            return false;
        }

        public void SaveVisitStateToDb(JsonVisit visitedStop)
        {
            DatabaseManager.GetDatabaseManager().SaveVisitState(visitedStop);
        }


        /// <summary>
        /// Logs the outcome, then shows a short toast with it on the given activity.
        /// </summary>
        public async void RepublishRoutes(Activity act)
        {
            RepublishRouteRequest rrr = new RepublishRouteRequest();
            
            if (await rrr.RepublishRoutes())
            {
                applogger.Log(Level.INFO, "Republished!", "RoutesManager");
                Toast.MakeText(act, "Republished.", ToastLength.Short).Show();
            }
            else
            {
                applogger.Log(Level.ERROR, "Failed to republish.", "RoutesManager");
                Toast.MakeText(act, "Republish failed.", ToastLength.Short).Show();
            }

        }


        /// <summary>
        /// Accepts every barcode: errorMessage is set to empty and true is returned for any type
        /// and value.
        /// </summary>
        public bool CheckBarCode(BarCodeType bcType, string barCode, out string errorMessage)
        {
            errorMessage = string.Empty; 
            return true;
        }

        /// <summary>
        /// Routes are always presented as pick-and-drop pairs built from their VisitPairs.
        /// </summary>
        public static IRouteUIPresentation GetRouteUIPresentation(JsonRoute r)
        {
            return new RouteUIPresentationVisitPairs(r);
        }

        public class RouteUIPresentationVisitPairs : IRouteUIPresentation
        {
            private JsonRoute jroute;
            /// <summary>
            /// Maps each pickup visit to the list of visits its load is dropped at; built once in
            /// the constructor.
            /// </summary>
            private Dictionary<JsonVisit, List<JsonVisit>> loadToDropMapping;

            public RouteUIPresentationVisitPairs(JsonRoute jr)
            {
                this.jroute = jr;
                this.loadToDropMapping = CreateLoadUnloadMapping(jroute);
            }

            public JsonRoute JRoute => jroute;
            public Dictionary<JsonVisit, List<JsonVisit>> LoadToDropMapping => loadToDropMapping;

            /// <summary>
            /// Builds the mapping from route.VisitPairs and sets each listed visit's ActionEvent
            /// from the combined role it plays. For each distinct pick id, its drop visits get
            /// PURKU and the pick visit gets LASTAUS; a visit that is both a drop and a pick
            /// becomes LASTAUSPURKU. Example: pairs (1→5), (1→6), (5→7) give 1 LASTAUS, 6 and 7
            /// PURKU, and 5 first PURKU and then LASTAUSPURKU, with keys 1 and 5.
            /// </summary>
            internal static Dictionary<JsonVisit, List<JsonVisit>> CreateLoadUnloadMapping(JsonRoute route)
            {
                var result = new Dictionary<JsonVisit, List<JsonVisit>>();
                Dictionary<int, ActionEvent?> actionMap = new Dictionary<int, ActionEvent?>();
                // The first role suggested for a visit sticks. Only a LASTAUS and a PURKU meeting
                // on the same id turn it into LASTAUSPURKU; every other repeat, such as PURKU
                // twice, leaves it unchanged.
                Action<int, ActionEvent> SetAction = (visitId, suggestAction) =>
                {
                    ActionEvent? current = null;
                    if (actionMap.Keys.Contains(visitId))
                    {
                        current = actionMap[visitId];
                    }

                    if (current is null)
                    {
                        actionMap[visitId] = suggestAction;
                    }
                    else if ((current == ActionEvent.LASTAUS && suggestAction == ActionEvent.PURKU) ||
                        (current == ActionEvent.PURKU && suggestAction == ActionEvent.LASTAUS))
                    {
                        actionMap[visitId] = ActionEvent.LASTAUSPURKU;
                    }
                };

                var VisitPairs = route.VisitPairs;
                Dictionary<int, List<int>> pickIdDropIdMapping = new Dictionary<int, List<int>>();
                foreach (var pickId in VisitPairs.Select(p => p.pickVisitId).Distinct())
                {
                    pickIdDropIdMapping[pickId] = VisitPairs.Where(p => p.pickVisitId == pickId).Select(p => p.dropVisitId).ToList();
                    var dropIds = VisitPairs.Where(p => p.pickVisitId == pickId).Select(p => p.dropVisitId).ToList();
                    dropIds.ForEach(id => SetAction(id, ActionEvent.PURKU));
                    // Drop visits are matched by id among visits that have one; drop ids with no
                    // matching visit are left out of the list.
                    var dropVisits = route.Visits.Where(v => v.VisitId.HasValue).Where(v => dropIds.Contains(v.VisitId.Value)).ToList();
                    var pickVisit = route.Visits.Find(v => v.VisitId == pickId);

                    var pcVPair = route.VisitPairs.FirstOrDefault(vp => vp.pickVisitId == pickId);
                    var pickPairId = (int?)pcVPair?.pickVisitId;
                    if (pickVisit != null)
                    {
                        SetAction(pickVisit.VisitId.Value, ActionEvent.LASTAUS);
                        result.Add(pickVisit, dropVisits);
                    }
                    // When the pick id has no visit in route.Visits, a new virtual LASTAUS visit
                    // without an id stands in as the key, so its drops still get an entry.
                    if (pickVisit == null && pickPairId != null)
                    {
                        result.Add(new JsonVisit { ActionEvent = ActionEvent.LASTAUS, IsVirtualVisit = true }, dropVisits);
                    }
                }
                // Copies the final roles back onto the visit objects; keys without an id, such as
                // virtual visits, keep the LASTAUS they were created with.
                foreach (var key in result.Keys)
                {
                    if (key.VisitId != null)
                    {
                        key.ActionEvent = (ActionEvent)actionMap[(int)key.VisitId];
                    }
                }
                foreach (var value in result.Values.SelectMany(l => l))
                {
                    if (value.VisitId != null)
                    {
                        value.ActionEvent = (ActionEvent)actionMap[(int)value.VisitId];
                    }
                }

                return result;
            }

            /// <summary>
            /// Only a LASTAUS visit is handled: the first pair whose pick id equals its id is
            /// removed from the route's VisitPairs, while LoadToDropMapping keeps what the
            /// constructor built.
            /// </summary>
            public void RemoveVisit(JsonVisit jv)
            {

                if (jv.ActionEvent == ActionEvent.LASTAUS)
                {
                    var pl = jroute.VisitPairs.Where(vPair => vPair.pickVisitId == (int?)jv.VisitId).FirstOrDefault();
                    if (pl != null)
                    {
                        jroute.VisitPairs.Remove(pl);
                    }
                }


            }
        }
    }
}
