/*
 * Refreshes a single route from the backend and spreads the result to the local database and to
 * any open route or visit views. A singleton posts a one-route request and writes the returned
 * route through the database manager. It then acknowledges the response and reconciles the load,
 * unload, wizard and selected-route fragments. Requests that fail with a connection or dictionary
 * error are queued in Routes2Fetch, and HandleUnfetchRoutes retries them. In Test or stub
 * simulation mode the request is answered locally from the currently selected route instead.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using static CalvaTo.RoutesActivity;

using static CalvaTo.JsonModels.FetchRoutesVPResponse;

using System.Net.Http;
using CalvaTo.Fragments;
using System.Linq;
using System.Collections.Generic;
using Android.Content;
using CalvaTo.NLog;
using CalvaTo.JsonModels;
using CalvaTo.utils;

namespace CalvaTo.Managers
{
   
    class RoutesUpdateMngr
    {
        /* SINGLETON PATTERN */
        static RoutesUpdateMngr instance = null;
        public static RoutesUpdateMngr Instance 
        { 
            get { return GetRoutesUpdateMngr(); } 
        }

        /// <summary>
        /// Routes whose update failed with an HttpRequestException or DictionaryExp.
        /// HandleUnfetchRoutes drains this list, and UpdateRoute adds a route back if it fails
        /// again.
        /// </summary>
        public List<JsonRoute> Routes2Fetch { get; set; } = new List<JsonRoute>();

        readonly string mDropOneVisit_0611230294 = "{\"ident\":\"0611230294\",\"name\":\"Demo Carrier Forssa Jakelu\",\"planStartDT\":\"2023-11-06T10:30:00\",\"visits\":[{\"visitId\":4952036,\"placeId\":7338,\"placeName\":\"TERMINAALI FORSSA\",\"wgs84\":{\"lat\":60.800000000,\"lon\":23.640000000},\"isTerminal\":true,\"planArriveDT\":\"2023-11-06T10:30:00\",\"planDepartDT\":\"2023-11-06T10:31:00\",\"info\":\"\",\"address\":\"ESIMERKKITIE 1\",\"postalCode\":\"30300\",\"town\":\"FORSSA\",\"isHazMat\":false},{\"visitId\":4970075,\"placeId\":51658,\"placeName\":\"ESIMERKKI OY\",\"isTerminal\":false,\"planArriveDT\":\"2023-11-06\",\"planDepartDT\":\"2023-11-06\",\"info\":\"\",\"address\":\".\",\"postalCode\":\"31400\",\"town\":\"SOMERO\",\"customerName\":\"Demo Carrier Oy\",\"isHazMat\":false,\"requiresSignature\":true},{\"visitId\":4970067,\"placeId\":20838,\"placeName\":\"MALLIYRITYS OY\",\"wgs84\":{\"lat\":60.780000000,\"lon\":23.670000000},\"isTerminal\":false,\"planArriveDT\":\"2023-11-06\",\"planDepartDT\":\"2023-11-06\",\"info\":\"\",\"address\":\"MALLIKUJA 3\",\"postalCode\":\"30100\",\"town\":\"FORSSA\",\"customerName\":\"Demo Carrier Oy\",\"isHazMat\":false,\"requiresSignature\":true}],\"visitPairs\":[{\"pickVisitId\":4952036,\"dropVisitId\":4970075,\"planPkgs\":[{\"cargoName\":\"NEX\",\"ident\":\"64144393701\",\"packageTypeName\":\"PAKETTI\",\"pickNeed\":1,\"dropNeed\":2}],\"additionalInfos\":[{\"info\":\"TESTITIE 5\r\n400000000\",\"packageIdentities\":[\"64144393701\"],\"showPick\":false,\"showDrop\":true}]},{\"pickVisitId\":4952036,\"dropVisitId\":4970067,\"planPkgs\":[{\"cargoName\":\"NEX\",\"ident\":\"64144636301\",\"packageTypeName\":\"PAKETTI\",\"pickNeed\":1,\"dropNeed\":2}],\"additionalInfos\":[{\"info\":\"400000000\",\"packageIdentities\":[\"64144636301\"],\"showPick\":false,\"showDrop\":true}]}]}";
        readonly string mCancelVisit_0611230294 = "{\"ident\":\"0611230294\",\"name\":\"Demo Carrier Forssa Jakelu\",\"planStartDT\":null,\"cancel\":true}";


        RoutesUpdateMngr() {}

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call;
        /// the Instance property delegates here.
        /// </summary>
        public static RoutesUpdateMngr GetRoutesUpdateMngr()
        {
            instance = (instance == null) ? new RoutesUpdateMngr() : instance;
            return instance;
        }

        /// <summary>
        /// When set, UpdateRoute runs even in stub simulation mode, FetchRoutes always answers from
        /// GetStubAnswer, and SendAck sends nothing.
        /// </summary>
        public bool Test { get; set; }

        /// <summary>
        /// On success it returns the route as re-read from the database, or the API route unchanged
        /// if its identity did not match. It returns null when the response is null or an exception
        /// is caught.
        /// </summary>
        public async Task<JsonRoute> UpdateRoute(JsonRoute route)
        {
            // In stub simulation mode without Test, nothing is fetched and the caller's route
            // comes back as it is.
            if (StubDataManager.StubSimMode && !Test)
                return route;

            /********* FETCH ROUTES IN VISIT PAIR MODE *********/
            string fetchRouteAddr = (Environment.GetEnvironmentVariable("CALVATO_BACKEND") ?? "https://mobile-api.example:15214/mob/") + Constants.actionGetRoutes;

            IDatabaseManager dbMngr = DatabaseManager.GetDatabaseManager();
            GenericJsonRequest<FetchRoutesVPResponse> gr = GenericJsonRequest<FetchRoutesVPResponse>.GetUnWrappedRequest();
            // The request lists exactly one route, identified only by the caller's RouteIdentity.
            GetListOfRoutes getList = new ListOfRoutes() { Routes = new List<Route>() { new Route() { RouteIdent = route.RouteIdentity } } }.ToGet();

            try
            {
                (HttpStatusCode httpStatus, FetchRoutesVPResponse frVPResp) = await FetchRoutes(fetchRouteAddr, gr, getList);

                if (frVPResp != null)
                {
                    // Only the first route in the response is considered, even if more are
                    // returned.
                    JsonRoute apiRoute = frVPResp?.JsonRoutes?.FirstOrDefault();
                    Utils.Log(Level.DEBUG, "RoutesUpdateManager - UpdateRoutes(): SUCCESS!");

                    // On a missing or mismatched route the database is left untouched. The ack is
                    // still sent, and that API route (possibly null) is what gets returned.
                    if (apiRoute?.RouteIdentity == route.RouteIdentity)
                    {
                        // Carries the caller's local DBGuidId onto the route built from the API
                        // response before it is stored.
                        apiRoute.DBGuidId = route.DBGuidId;

                        bool updated = false;
                        
                        // päivitetään realmiin, huomaa että mapatut visitit ja paketit tyhjätään pois
                        dbMngr.UpdateOrCreateRealmRoute(apiRoute, (jr) => {
                            // The flag turns true only if the database manager invokes this
                            // callback, and the UI notification below depends on it.
                            updated = true;
                        });

                        if (apiRoute.Visits != null
                            && apiRoute.Visits.Count > 0
                            && apiRoute.VisitPairs != null
                            && apiRoute.VisitPairs.Count > 0)
                        {
                            // Visits and packages are rewritten only when the API route has at
                            // least one visit and at least one visit pair.
                            dbMngr.WriteVisitsAndPackagesToRoute(apiRoute, updateIfExists: true, skipPkgUpdates: false);
                        }

                        // Re-reads the route so that the returned object reflects what was
                        // actually stored, including the rewritten visits.
                        apiRoute = dbMngr.GetJsonRoute(apiRoute);

                        if (updated)
                        {
                            RouteUIUpdateManager.Instance.RouteUpdated(true, apiRoute);
                        }
                    }


                    // send ACK for received events
                    await SendAck(frVPResp);

                    // HandleOpenUIFragments returns early when there are no visits, so the
                    // selected route view is refreshed directly here instead.
                    if(apiRoute?.Visits == null)
                    {
                        SelectedRouteFragment.Current?.UpdateRoutePresentation();
                    }

                    // Compares the caller's old route with the fetched one to close views of
                    // removed visits.
                    HandleOpenUIFragments(route, apiRoute);

                    Utils.Log(Level.DEBUG, "RoutesUpdateManager - UpdateRoutes(): Success");
                    return apiRoute;
                }
                else
                {
                    Utils.Log(Level.DEBUG, "RoutesUpdateManager - UpdateRoutes(): FAILED!");
                }
            }
            catch (HttpRequestException hre)
            {
                // Queues the route for retry and marks the network as off, so HandleUnfetchRoutes
                // can try again later.
                Routes2Fetch.Add(route);
                Utils.HandleShowError(hre, "Yhteysvirhe");
                CurrentRoutesAct.CurrentNetWorkState = NetWorkState.NetworkOff;
            }
            catch (DictionaryExp de)
            {
                Routes2Fetch.Add(route);
                Utils.ShowDictionaryException(de);
                CurrentRoutesAct.CurrentNetWorkState = NetWorkState.NetworkOff;
            }
            catch (Exception ex)
            {
                // Other errors are only shown; the route is not queued for retry.
                Utils.HandleShowError(ex);
            }

            return null;
        }

        /// <summary>
        /// For each visit present in the old route but absent from the fetched one, it closes any
        /// visible load, unload or wizard view showing that visit. It then rebinds the selected
        /// route view if it shows the same route.
        /// </summary>
        void HandleOpenUIFragments(JsonRoute route, JsonRoute apiRoute)
        {
            if (route == null 
                || apiRoute == null
                || apiRoute.Visits == null)
                return;

            // Example: old visits 1, 2 and 3 against fetched visits 1 and 3 means only visit 2 is
            // processed.
            foreach (JsonVisit mv in route.Visits.Where(v => !apiRoute.Visits.Any(av => av.VisitId == v.VisitId)))
            {
                // A visit's pick or drop role is taken from the old route's visit pairs; a visit
                // that is both goes through both branches.
                bool loadVisit = route.VisitPairs.Any(vp => vp.pickVisitId == mv.VisitId);
                bool dropVisit = route.VisitPairs.Any(vp => vp.dropVisitId == mv.VisitId);

                var wf = WizardFragment.Current;

                if (loadVisit)
                {
                    var lcf = LoadCargoFragment.Current;
                    // Closes the view only if the visible fragment is showing this very visit.
                    if (lcf?.IsVisible == true && lcf.LoadVisit.VisitId == mv.VisitId)
                    {
                        CloseVisitViewWithAlert(mv);
                    }

                    if (wf?.IsVisible == true && wf.WizardVisit?.VisitId == mv.VisitId)
                    {
                        CloseVisitViewWithAlert(mv);
                    }
                }
                if (dropVisit)
                {
                    var ucf = UnloadCargoFragment.Current;
                    if (ucf?.IsVisible == true && ucf.Visit.VisitId == mv.VisitId)
                    {
                        CloseVisitViewWithAlert(mv);
                    }
                    if (wf?.IsVisible == true && wf.WizardVisit?.VisitId == mv.VisitId)
                    {
                        CloseVisitViewWithAlert(mv);
                    }
                }
            }

            // päivitetään avoinna oleva reitti takaisin taustalle
            SelectedRouteFragment srf = SelectedRouteFragment.Current;
            // Only applies when the selected route fragment shows the route that was just fetched.
            if (srf != null && srf.SelectedRoute.RouteIdentity == apiRoute.RouteIdentity)
            {
                LoadCargoFragment lcf = LoadCargoFragment.Current;
                // When the load cargo view has a selected entity whose visit still exists in the
                // fetched route, it is rebound to the fetched data.
                if (lcf?.EntitySelected == true && apiRoute.Visits.Any(v => v.VisitId == lcf.LoadVisit.VisitId))
                {
                    // otetaan reitin visiittimappaus käyttäen aikaisemmin destructed instanssin
                    // VisitId:ä. Eli tämä visiitti on jotain SelectedActivityn sisältämää visiittiä
                    JsonVisit apiVisit = apiRoute.Visits.FirstOrDefault(v => v.VisitId == lcf.LoadVisit.VisitId);

                    // nää voi olla uudet visiitit ja paketit, koska visiittiä edeltävä nouto tuli reitille
                    var dropVisitsAndPackages =
                        SelectedRouteFragment.Current.GetLoadVisitPairsAndPackages(apiVisit, apiRoute);

                    IRouteUIPresentation rp = RoutesManager.GetRouteUIPresentation(apiRoute);
                    lcf.SetVisitsAndPackages(apiVisit, apiRoute, dropVisitsAndPackages, rp);

                    // The drop visits mapped to this load visit in the fresh presentation, passed
                    // to the adapter with the packages.
                    var visits =
                            rp.LoadToDropMapping.FirstOrDefault(pair => pair.Key.VisitId == apiVisit.VisitId).Value;

                    // Adapter and view updates are posted to the UI thread because this method can
                    // run after an await.
                    Utils.GetActiveActivity().RunOnUiThread(() =>
                    {
                        lcf.MAdapter.Set(apiVisit, visits, dropVisitsAndPackages);
                        lcf.Refresh();
                        lcf.InitScanning();
                    });
                }

                // The selected route view is rebound to the fetched route only while it has an
                // entity selected.
                if (srf?.EntitySelected == true)
                {
                    Utils.GetActiveActivity().RunOnUiThread(() =>
                    {
                        srf.SetSelectedRoute(apiRoute);
                        srf.UpdateAdapter();
                    });
                }
            }
            
        }

        /// <summary>
        /// Backs out of the activity's current view and shows an alert naming the removed visit's
        /// place.
        /// </summary>
        public void CloseVisitViewWithAlert(JsonVisit visit)
        {
            Utils.Log(Level.TRACE, "CloseVisitViewWithAlert");

            Current.OnBackPressed();
            Utils.ShowAlert($"Käynti {visit.PlaceName} poistettiin reitiltä");
        }

        /// <summary>
        /// In Test mode no acknowledgement is sent to the backend.
        /// </summary>
        async Task SendAck(FetchRoutesVPResponse frVPResp)
        {
            if (!Test)
            {
                await CurrentRoutesAct.RoutesReceivedAckAsync(frVPResp, true);
            }
        }

        /// <summary>
        /// Test and stub simulation mode get the local stub answer; otherwise the request list is
        /// POSTed to the given address.
        /// </summary>
        async Task<(HttpStatusCode, FetchRoutesVPResponse)> FetchRoutes(string addr, GenericJsonRequest<FetchRoutesVPResponse> gr, GetListOfRoutes getList)
        {
            if (Test || StubDataManager.StubSimMode)
            {
                return await GetStubAnswer(getList);
            }

            // 2. POST REQUEST TO FETCH ROUTES
            return await gr.MakeJsonPostRequest(addr, getList);
        }

        /// <summary>
        /// Waits three seconds, then answers OK with the route currently selected in
        /// SelectedRouteFragment and an empty forget list. The request list itself is not used.
        /// </summary>
        async Task<(HttpStatusCode, FetchRoutesVPResponse)> GetStubAnswer(GetListOfRoutes getList)
        {
            await Task.Delay(3000);

            #region mapping

            JsonRoute route = null;
            route = SelectedRouteFragment.Current.SelectedRoute;

            return (HttpStatusCode.OK, new FetchRoutesVPResponse()
            {
                HttpError = HttpStatusCode.OK,
                JsonRoutes = new List<JsonRoute>()
                {
                    route
                },
                JsonRoutesToForget = new List<JsonRoute>()
            });

            #endregion
        }


        // iterate Failed RoutesUpdates List and try to update the routes again
        internal void HandleUnfetchRoutes()
        {
            //try to fetch routeupdates again if any failed at the time
            var tmpRoutes = Routes2Fetch.ToList();
            
            // Iterates a copy because Routes2Fetch is modified inside the loop. Each route is
            // removed before its retry, and a retry that fails again adds it back.
            foreach (var r in tmpRoutes)
            {
                Routes2Fetch.Remove(r);
                // The task is not awaited, so all retries run concurrently and this method returns
                // before any of them finish.
                UpdateRoute(r).ConfigureAwait(false);
            }
        }
    }    
}
