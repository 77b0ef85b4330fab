/*
 * Shows one route as a list of visits, lets the user start and end it, and sends each visit tap to
 * the load or unload screen, wizard or confirmation dialog that fits it. Every write to the route,
 * visit, visit list or presentation is copied into a static ConstructParams stash, so the
 * parameterless constructor that Android uses on re-creation rebuilds the fragment from the last
 * stored values. SelectedRoute must be set before OnCreateView, through SetSelectedRoute or the
 * stash, because that method reads it without a null check. Visit edits go through SelectedVisit:
 * the exception helpers change its lists, UpdateVisit swaps it into the visit list, and
 * SaveRouteState persists the whole route through the database manager. When the fragment
 * detaches, the route is saved, and it is also ended if it is finished or has no unvisited stop.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;
using AndroidX.Fragment.App;
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidX.RecyclerView.Widget;
using System.Text;
using System.Threading.Tasks;
using AndroidX.AppCompat.App;
using AndroidX.LocalBroadcastManager.Content;
using System.Timers;
using CalvaTo.Fragments;
using CalvaTo.Managers;
using CalvaTo.utils;

namespace CalvaTo
{
    public class SelectedRouteFragment : SelectedEntityFragment
    {
        /// <summary>
        /// Static, so it is shared by every instance and survives re-creation. When true, tapping a
        /// visit opens it even though the route has not been started.
        /// </summary>
        static bool browsingMode = false;

        /// <summary>
        /// After ConfigureEndRouteButton runs, this is the same list object as
        /// SelectedRoute.Visits, so the swaps done by UpdateVisit also change the route. The link
        /// lasts until SelectedRoute is replaced and ConfigureEndRouteButton runs again.
        /// </summary>
        List<JsonVisit> visitsList;
        IRoutesManager routesMG;
        JsonRoute selectedRoute = null;
        /// <summary>
        /// The visit that every exception helper below reads and changes. It is set by visit taps
        /// in the adapter handlers and written through to the stash.
        /// </summary>
        JsonVisit selectedVisit = null;

        Button buttonStartRoute;
        Button buttonEndRoute;
        Button buttonRouteBrowsing;

        RecyclerView recyclerView;
        RecyclerView.LayoutManager layoutManager;
        SelectedRouteRecyclerAdapter recyclerAdapter = null;

        IRouteUIPresentation routePresentation;
        /// <summary>
        /// Filled by OpenVisit for a LASTAUS visit. Each key is a drop visit paired with that pick
        /// visit, and its value is the packages travelling between them. The load wizard and
        /// LoadCargoFragment are built from it.
        /// </summary>
        private Dictionary<JsonVisit, List<JsonPlannedPackage>> dropVisitsAndPackages;

        public static bool BrowsingMode
        {
            get => browsingMode;
            set { browsingMode = value; }
        }

        public IRouteUIPresentation Presentation
        { 
            get => routePresentation;
            // Each setter in this group also writes to reStartStash. After any constructor has
            // run, reStartStash is never null, because a null parameter object is replaced with a
            // new one.
            set { routePresentation = value; reStartStash.RoutePresentation = value; }
        }
        public JsonRoute SelectedRoute
        {
            get => selectedRoute;
            set { selectedRoute = value; reStartStash.SelectedRoute = value; } 
        }

        private Dictionary<JsonVisit, List<JsonVisit>> loadUnloadMap = new Dictionary<JsonVisit, List<JsonVisit>>();
        /// <summary>
        /// Obtained once per instance from the shared database manager. It is used to save route
        /// and visit state, reload routes and refresh packages.
        /// </summary>
        private IDatabaseManager mDb = DatabaseManager.GetDatabaseManager();
        UnitsScanFragment unitFrag;

        /// <summary>
        /// Unload cargo fragment.
        /// </summary>
        UnloadCargoFragment unloadCargoFragment;
        /// <summary>
        /// Set in OnCreateView. StartRoute uses it to put the route on the pending-start list while
        /// the start request is in flight, and to take it off again afterwards.
        /// </summary>
        RequestOrderManager mRequestOrderManager;

        public Dictionary<JsonVisit, List<JsonPlannedPackage>> DropVisitsAndPackages
        {
            get => dropVisitsAndPackages;
            set { dropVisitsAndPackages = value; }
        }

        public JsonVisit SelectedVisit
        {
            get => selectedVisit;
            set { selectedVisit = value; reStartStash.SelectedVisit = value; }
        }

        /// <summary>
        /// Points to the most recently created instance, since OnCreate sets it each time. The
        /// MsgCount setter reads it.
        /// </summary>
        public static SelectedRouteFragment Current;
        /// <summary>
        /// One stash for the whole process. Every instance overwrites it in its constructor, and
        /// the property setters keep it current.
        /// </summary>
        static SelectedRouteFragment.ConstructParams reStartStash;

        /// <summary>
        /// Carries what a re-created fragment needs in order to restore itself: the route, the
        /// selected visit, the visit list and the presentation.
        /// </summary>
        public class ConstructParams
        {
            public JsonRoute SelectedRoute { get; set; }
            public JsonVisit SelectedVisit { get; set; }

            public List<JsonVisit> VisitsList { get; set; }

            public IRouteUIPresentation RoutePresentation { get; set; }
        }

        /// <summary>
        /// The constructor Android calls when it re-creates the fragment. It hands the static stash
        /// to the main constructor, so the new instance restores whatever the previous instance
        /// last stored.
        /// </summary>
        public SelectedRouteFragment() : this(reStartStash)
        {
        }

        public SelectedRouteFragment(SelectedRouteFragment.ConstructParams constructParams) : base()
        {
            // The stash is replaced before the null check, so a null argument first clears it and
            // then gets a fresh, empty ConstructParams from the else branch.
            reStartStash = constructParams;
            if (constructParams != null)
            {
                selectedRoute = constructParams.SelectedRoute;
                selectedVisit = constructParams.SelectedVisit;
                visitsList = constructParams.VisitsList;
                // These assign the backing fields directly, so they do not write back into the
                // stash that is being read.
                routePresentation = constructParams.RoutePresentation;
            }
            else
            {
                reStartStash = new SelectedRouteFragment.ConstructParams();
            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Current is set here and not in the constructor, so it only points to an instance
            // that has actually been created by the fragment lifecycle.
            routesMG = RoutesManager.GetRoutesManager();

            Current = this;
        }


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.selected_route_fragment, container, false);
            mRequestOrderManager = RequestOrderManager.GetRequestOrderManager();

            // SelectedRoute has to be non-null by this point; the title, the buttons and the
            // adapter below all dereference it.
            GetAct().SupportActionBar.Title = SelectedRoute.RouteName;
            SelectedRouteFreeMngr.Instance.SetHandlers(view);

            buttonStartRoute = view.FindViewById<Button>(Resource.Id.buttonSelectedRouteStart);
            buttonEndRoute = view.FindViewById<Button>(Resource.Id.buttonSelectedRouteEnd);
            buttonStartRoute.Click += ButtonStartRoute_Click;

            buttonRouteBrowsing = view.FindViewById<Button>(Resource.Id.buttonSelectedRouteBrowsingMode);
            buttonRouteBrowsing.Click += ButtonRouteBrowsing_Click;
            // The label shows the action the button will perform next. In browsing mode it offers
            // to start routing, otherwise it offers browsing mode.
            buttonRouteBrowsing.Text = (BrowsingMode) ? GetString(Resource.String.startRouting) :
                                                        GetString(Resource.String.selectedRouteBrowsingMode);

            // Once Started is set, neither starting nor browsing applies, so both buttons are
            // hidden.
            if (SelectedRoute.Started != null)
            {
                SetVisib(buttonStartRoute, ViewStates.Gone);
                SetVisib(buttonRouteBrowsing, ViewStates.Gone);
            }
            else
            {
                SetVisib(buttonStartRoute, ViewStates.Visible);
                SetVisib(buttonRouteBrowsing, ViewStates.Visible);
            }

            // A route with no visits, whether the list is null or empty, cannot be started.
            if (SelectedRoute.Visits == null || SelectedRoute.Visits.Count == 0)
                buttonStartRoute.Enabled = false;

            ConfigureEndRouteButton();

            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.selected_route_recyclerview);
            recyclerView.AddItemDecoration((new DividerItemDecoration(Activity, DividerItemDecoration.Vertical)));

            layoutManager = new LinearLayoutManager(Activity);
            recyclerView.SetLayoutManager(layoutManager);

            // The adapter receives the fragment itself, so its click callbacks can reach
            // AdapterClickHandler and the other public methods.
            recyclerAdapter = new SelectedRouteRecyclerAdapter(this, SelectedRoute, Presentation);
            recyclerAdapter.ItemClick += RecyclerAdapter_ItemClick;
            recyclerView.SetAdapter(recyclerAdapter);

            return view;
        }

        /// <summary>
        /// Shows the end button only when the route is started, not finished, and no visit still
        /// has a null Departed. A null Visits list makes the ?. chain yield null, and the == true
        /// turns that into false, so such a route counts as fully departed. Example: three visits,
        /// one with Departed null, gives notAllVisited true, and the button is hidden. This runs
        /// from OnCreateView and again from OnResume, and it also refreshes visitsList and the
        /// stash.
        /// </summary>
        private void ConfigureEndRouteButton()
        {
            bool notAllVisited = SelectedRoute.Visits?.Any(v => v.Departed == null) == true;
            bool finishedIsNull = SelectedRoute.Finished == null;
            bool startedIsNull = SelectedRoute.Started == null;

            if (!notAllVisited && finishedIsNull && !startedIsNull)
                buttonEndRoute.Visibility = ViewStates.Visible;
            else
                buttonEndRoute.Visibility = ViewStates.Gone;

            buttonEndRoute.Click += ButtonEndRoute_Click;
            visitsList = SelectedRoute.Visits;

            // Stashing the list here lets a re-created fragment start with the same visits.
            reStartStash.VisitsList = visitsList;
        }
        /// <summary>
        /// Set while an end-route tap is being handled; EnableEndBtnWithDelay clears it 1.5 seconds
        /// later, so rapid repeated taps open only one date dialog.
        /// </summary>
        public bool HandlingEnd { get; set; }

        /// <summary>
        /// Currently scanned messages count.
        /// </summary>
        public static int msgCount = 0;

        /// <summary>
        /// Gets message count in current selected rout fragment.
        /// </summary>
        public static int MsgCount
        {
            get { return msgCount; }
            internal set
            {
                bool changed = msgCount != value;
                // The new value is stored whether or not it differs; changed only records whether
                // it moved.
                msgCount = value;
                if(changed && Current != null)
                {
                    bool show = Current.IsVisible;
                }
            }
        }


        /// <summary>
        /// Ignores the tap while an earlier one is still in its 1.5-second window. Otherwise it
        /// disables the button and opens a date dialog. The confirm action ends the route at the
        /// chosen time, unless that time is earlier than the start time. The cancel action does
        /// nothing.
        /// </summary>
        private void ButtonEndRoute_Click(object sender, EventArgs e)
        {
            if (HandlingEnd)
                return;

            HandlingEnd = true;
            buttonEndRoute.Enabled = false;
            EnableEndBtnWithDelay();

            var questionDateFragment = QuestionDateFragment.From(
                string.Empty,
                "Reitin lopetus",
                ("Valmis", () =>
                {
                    // The button is only visible on a started route, so Started.DT exists here.
                    // Example: a route started at 08:00 and an end time of 07:30 gives the alert,
                    // and the route stays open.
                    if (QuestionDateFragment.SelectedDT < DateTime.Parse(SelectedRoute.Started.DT))
                    {
                        Utils.ShowAlert("Lopetusaika ei voi olla ennen reitin alkamisaikaa");
                        return;
                    }

                    EndRoute(QuestionDateFragment.SelectedDT);
                }),
                ("Peruuta", () => { })
            );
            questionDateFragment.AlternativeButtonMargin = (50, 50, 50, 50);
            // The dialog is shown through the current RoutesActivity's support fragment manager,
            // not through this fragment's own manager.
            var fragT = RoutesActivity.CurrentRoutesAct.SupportFragmentManager.BeginTransaction();
            questionDateFragment.Show(fragT, "questionDateFragment");
        }

        /// <summary>
        /// A background task waits 1500 ms, clears HandlingEnd, then re-enables the button on the
        /// UI thread. Any exception from the button update is logged and swallowed.
        /// </summary>
        protected void EnableEndBtnWithDelay()
        {
            Task.Run(async () =>
            {
                await Task.Delay(1500);
                HandlingEnd = false;
                Activity.RunOnUiThread(() => {
                    try
                    {
                        buttonEndRoute.Enabled = true;
                    }
                    catch (System.Exception ex)
                    {
                        ex.Log();
                    }
                });

            });

        }

        /// <summary>
        /// Flips the static flag and relabels the button. The explanation dialog appears only when
        /// browsing mode is switched on, not when it is switched off.
        /// </summary>
        private void ButtonRouteBrowsing_Click(object sender, EventArgs e)
        {
            BrowsingMode = !BrowsingMode;
            buttonRouteBrowsing.Text = (BrowsingMode) ? GetString(Resource.String.startRouting) :
                                                        GetString(Resource.String.selectedRouteBrowsingMode);
            if (BrowsingMode) 
                CreateDialog(null, GetString(Resource.String.selectedRouteBrowsingModeMsg)).Create().Show();
        }

        /// <summary>
        /// Records the tapped visit as SelectedVisit and as the visit used for scanning. It then
        /// asks CheckChangedDeliveryData whether any related package has changed delivery data, and
        /// opens VisitInfoFragment with both. Any exception is logged and nothing opens.
        /// </summary>
        private void RecyclerAdapter_ItemClick(object sender, AdapterClickEventArgs e)
        {
            try
            {
                int customPosition = e.Position;
                VisitInfoFragment frag = new VisitInfoFragment();
                JsonVisit jsonVisit = recyclerAdapter.GetVisitAt(customPosition);
                SelectedVisit = jsonVisit;
                RouteScanNeed.CurrentVisitId = SelectedVisit.VisitId;

                var visitInCopyV2 = CheckChangedDeliveryData(jsonVisit);
                frag.SetSelectedVisit(jsonVisit, visitInCopyV2);
                OpenFragment(frag);
            }
            catch (System.Exception ex)
            {
                Log(CalvaTo.NLog.Level.ERROR, "SelectedRouteListView_ItemClick() - Exception: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Checks the changed delivery data.
        /// </summary>
        /// <returns><c>true</c>, if changed delivery data was checked, <c>false</c> otherwise.</returns>
        /// <param name="visit">Visit.</param>
        private bool CheckChangedDeliveryData(JsonVisit visit)
        {
            IEnumerable<JsonVisitPair> pickRelatedVp = null;
            IEnumerable<JsonVisitPair> dropRelatedVp = null;

            if (visit.ActionEvent == ActionEvent.LASTAUS)
                pickRelatedVp = SelectedRoute?.VisitPairs?.Where(vp => vp.pickVisitId == visit.VisitId);
            else if (visit.ActionEvent == ActionEvent.PURKU)
                pickRelatedVp = SelectedRoute?.VisitPairs?.Where(vp => vp.dropVisitId == visit.VisitId);
            else if (visit.ActionEvent == ActionEvent.LASTAUSPURKU)
            {
                pickRelatedVp = SelectedRoute?.VisitPairs?.Where(vp => vp.pickVisitId == visit.VisitId);
                dropRelatedVp = SelectedRoute?.VisitPairs?.Where(vp => vp.dropVisitId == visit.VisitId);
            }

            // The trailing "== true" turns a null sequence, from no route, no pairs or an
            // unmatched action, into false. A pair whose planPkgs is null is skipped.
            bool visitInCopyV2 = pickRelatedVp?.Where(l => l.planPkgs != null).SelectMany(l => l.planPkgs).Any(p => p.DeliveryDataChanged == true) == true;
            bool visitInCopyV3 = dropRelatedVp?.Where(l => l.planPkgs != null).SelectMany(l => l.planPkgs).Any(p => p.DeliveryDataChanged == true) == true;

            return visitInCopyV2 || visitInCopyV3;
        }

        /// <summary>
        /// Runs as the fragment leaves. A missing route closes the visit screens and shows an
        /// alert. A route with Finished set is handed to RoutesActivity.EndRoute. A non-empty route
        /// where no visit has Visited equal to false gets Finished stamped with the current time,
        /// is saved and is then ended. Any other route is only saved.
        /// </summary>
        public override void OnDetach()
        {
            base.OnDetach();

            if (SelectedRoute == null)
            {
                CloseThis("Reitti poistettiin");
                return;
            }

            if (SelectedRoute.Finished != null)
            {
                Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - OnDetach(): End route");
                ((RoutesActivity)Activity).EndRoute(SelectedRoute);
            }
            else if (SelectedRoute.Visits.Count > 0)
            {
                // Counting visits whose Visited equals false means that a route where every visit
                // is visited counts as complete even though nobody pressed the end button.
                if (SelectedRoute.Visits.Where(v => v.Visited == false).Count() == 0 &&
                    SelectedRoute.Finished == null)
                {
                    Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - OnDetach(): End route, missing Finished date time and no visits");
                    SelectedRoute.Finished = new JsonTimedEvent { DT = Utils.GetDateNow() };
                    SaveRouteState(SelectedRoute);
                    ((RoutesActivity)Activity).EndRoute(SelectedRoute);
                }
                else
                {
                    Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - OnDetach(): Update route changes to database.");
                    SaveRouteState(SelectedRoute); //persist any changes in the route and visits
                }
            }
            else
            {
                Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - OnDetach(): Update route changes to database.");
                SaveRouteState(SelectedRoute); //persist any changes in the route and visits
            }
        }

        public override void OnStop()
        {
          base.OnStop();
        }

        public override void OnStart()
        {
            // Resets the done-button mode of UnloadCargoFragment before the base start, so
            // returning to this list always restores the normal mode.
            UnloadCargoFragment.UnloadDoneButtonMode = UnloadCargoFragment.DoneButtonMode.Normal;

            base.OnStart();

            // Tells the messaging manager which route identity this screen now shows.
            MessagingMngr.Instance.SetSelectedRouteFragMessages(SelectedRoute.RouteIdentity);
        }

        public override void OnResume()
        {
            base.OnResume();

            // The end button is evaluated again because visits may have been departed in child
            // fragments while this one was in the back stack.
            ConfigureEndRouteButton();
            // When unitFrag left a visit behind, it is applied to the list once and the reference
            // is then dropped.
            if (unitFrag != null && unitFrag.Visit != null)
            {
                UpdateChanges(unitFrag.Visit);
                unitFrag = null;
            }

            if (SelectedRoute != null)
                GetAct().SupportActionBar.Title = SelectedRoute.RouteName;
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        /// <summary>
        /// Runs on the active activity's UI thread. It reloads the route from the database using
        /// the current route. A null result means the route is gone, and the fragment closes with
        /// an alert. Otherwise the presentation is rebuilt, pushed into the adapter together with
        /// the route, and the list is redrawn.
        /// </summary>
        public void UpdateRoutePresentation()
        {
            Utils.GetActiveActivity().RunOnUiThread(() =>
            {
                SelectedRoute = mDb.GetJsonRoute(SelectedRoute);

                if(SelectedRoute == null)
                {
                    Utils.Log(NLog.Level.TRACE, "Reitti poistettiin");
                    CloseThis("Reitti poistettiin");
                }
                else
                {
                    Utils.Log(NLog.Level.TRACE, "UpdateRoutePresentation");
                    Presentation = RoutesManager.GetRouteUIPresentation(SelectedRoute);

                    // The adapter keeps its own references, so the new route and presentation must
                    // be handed over before UpdateVisits and the redraw.
                    recyclerAdapter.SelectedRoute = SelectedRoute;
                    recyclerAdapter.Presentation = Presentation;
                    Utils.Log(NLog.Level.TRACE, "set routePresentation");
                    recyclerAdapter.UpdateVisits();
                    recyclerAdapter.NotifyDataSetChanged();
                }
                Utils.Log(NLog.Level.TRACE, "routePresentation updated");
                return;

            });
        }

        /// <summary>
        /// Closes any open visit screens first, then navigates back on the current RoutesActivity,
        /// then shows the message.
        /// </summary>
        private void CloseThis(string msg)
        {
            Utils.CloseAnyOpenedVisitUIs();

            RoutesActivity.CurrentRoutesAct.OnBackPressed();

            Utils.ShowAlert(msg);
        }

        /// <summary>
        /// Replaces the element equal to the given visit, by JsonVisit.Equals, with the given
        /// object at the same index, so list order is kept. The break is needed because changing
        /// the list inside foreach would throw on the next iteration. Only Java.Lang.Exception is
        /// caught; a .NET exception, such as a failed cast or a null list, reaches the caller.
        /// </summary>
        public void UpdateVisit(object visitToUpdate)
        {
            try
            {
                var visit = (JsonVisit)visitToUpdate;
                foreach(JsonVisit jv in visitsList)
                {
                    if(jv.Equals(visit))
                    {
                        int pos = visitsList.IndexOf(jv);
                        visitsList.Remove(jv);
                        visitsList.Insert(pos, visit);
                        break;
                    }
                }
                recyclerAdapter?.NotifyDataSetChanged();
            }
            catch(Java.Lang.Exception e)
            {
                Log(CalvaTo.NLog.Level.ERROR, "SelectedRouteFragment - UpdateVisit(): Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Casts the host to RoutesActivity; hosting this fragment in any other activity type makes
        /// the cast throw.
        /// </summary>
        public RoutesActivity GetAct()
        {
            return (RoutesActivity)Activity;
        }

        /// <summary>
        /// Posts the change to the UI thread, so it can be called from a task continuation. When
        /// the fragment has no activity, nothing happens.
        /// </summary>
        private void ShowStartRouteButton(bool show)
        {
            Activity?.RunOnUiThread(() => 
            {
                if(show)
                    buttonStartRoute.Visibility = ViewStates.Visible;
                else
                    buttonStartRoute.Visibility = ViewStates.Gone;
            });
        }


        /// <summary>
        /// Same UI-thread posting as ShowStartRouteButton, applied to any button and visibility
        /// state.
        /// </summary>
        private void SetVisib(Button btn, ViewStates viewState)
        {
            Activity?.RunOnUiThread(() => { btn.Visibility = viewState; });
        }


        /// <summary>
        /// Asks for confirmation. On confirm, it hides the start button, leaves browsing mode,
        /// hides the browsing button and calls StartRoute. The action passed to StartRoute runs
        /// only after the server reports success: it fetches the route again from the API and
        /// alerts if delivery data changed.
        /// </summary>
        private void ButtonStartRoute_Click(object sender, EventArgs e)
        {
            string message = GetString(Resource.String.dlgStartRouteMessage) + " " + SelectedRoute.RouteName + " ?";
            var builder = CreateDialog(GetString(Resource.String.dlgStartRouteMessageTitle), message);
            builder.SetPositiveButton(GetString(Resource.String.dlgStartRouteMessagePositiveButton), (senderAlert, args) =>
            {
                Log(CalvaTo.NLog.Level.TRACE, "ButtonStartRoute_Click() - START pressed");
                ShowStartRouteButton(false);
                BrowsingMode = false;
                SetVisib(buttonRouteBrowsing, ViewStates.Gone);

                StartRoute(async () =>
                {
                    // ConfigureAwait(false) lets CheckForChanges continue on a thread-pool thread
                    // rather than the UI thread.
                    var apiRoute = await RoutesUpdateMngr.Instance.UpdateRoute(SelectedRoute).ConfigureAwait(false);
                    CheckForChanges(apiRoute);
                });
            });
            builder.SetNegativeButton(Context.GetString(Android.Resource.String.Cancel), (senderAlert, args) =>
            {
                Log(CalvaTo.NLog.Level.TRACE, "ButtonStartRoute_Click() - CANCEL pressed");
            });

            Android.App.Dialog dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Collects the identities of planned packages, across all visit pairs of the fetched
        /// route, whose DeliveryDataChanged is true and whose identity is not null. One or more
        /// such packages triggers an alert. A null route or a null pair list does nothing.
        /// </summary>
        private void CheckForChanges(JsonRoute apiRoute)
        {
            if(apiRoute != null && apiRoute.VisitPairs != null)
            {
                var matchedPkgs = apiRoute.VisitPairs.Where(vp => vp.planPkgs != null)
                                                     .SelectMany(vp => vp.planPkgs)
                                                     .Where(p => p.DeliveryDataChanged == true && p.PackageIdentity != null)
                                                     .Select(p => p.PackageIdentity);

                if (matchedPkgs.Count() > 0)
                {
                    string pkgIds = string.Join(",\n", matchedPkgs);
                    string message = $"Toimitustiedot muuttuneet seuraavilla kolleilla:\n {pkgIds}";
                    Utils.ShowAlert("Toimitustiedot muuttuneet");
                }
            }
            return;
        }

        /// <summary>
        /// Writes the route together with the states of its visits in one database manager call.
        /// </summary>
        private void SaveRouteState(JsonRoute selectedRoute)
        {
            mDb.StoreRouteAndVisitStates(selectedRoute);
        }

        /// <summary>
        /// Opens new Fragment.
        /// </summary>
        /// <param name="frag">Fragment.</param>
        /// <param name="tag">Fragment tag.</param>
        public void OpenFragment(AndroidX.Fragment.App.Fragment frag, string tag = null)
        {
            try
            {
                AndroidX.Fragment.App.FragmentTransaction fragTransaction = FragmentManager.BeginTransaction();
                fragTransaction.SetCustomAnimations(Resource.Animation.enter_from_right, Resource.Animation.exit_to_left,
                        Resource.Animation.enter_from_left, Resource.Animation.exit_to_right);
                if (tag != null)
                {
                    fragTransaction.Replace(Resource.Id.content_frame, frag, tag);
                }
                else
                {
                    fragTransaction.Replace(Resource.Id.content_frame, frag);

                }
                fragTransaction.AddToBackStack(null);
                fragTransaction.Commit();
            }
            catch (Java.Lang.Exception ex)
            {
                string msg = "SelectedRouteFragment - OpenFragment(), Exception:" + ex.ToString();
                Log(NLog.Level.ERROR, msg);
            }
        }

        public void UpdateAdapter()
        {
            // Hands the adapter the current route and presentation together, for instance after
            // SetSelectedRoute has replaced them.
            recyclerAdapter.Set(SelectedRoute, Presentation);
        }

        /// <summary>
        /// Prepares an incoming route before making it current. Departure times are merged from the
        /// database, which may replace the route object through ref. Missing unit-load packages are
        /// created. If the route is the same one already shown and the incoming copy has no start,
        /// the start already recorded on the current object is kept. The route and a fresh
        /// presentation are then stored, and both reach the stash.
        /// </summary>
        public void SetSelectedRoute(JsonRoute route)
        {
            // Update departure times
            mDb.UpdateJsonRouteVisitDepartures(ref route);

            route.CreateAnyMissingUnitLoadPkgs();

            if (SelectedRoute != null)
            {
                // Example: the current route is started at 08:00 and a copy with the same identity
                // arrives with Started null, so the copy takes over the 08:00 event.
                if (route.RouteIdentity == SelectedRoute.RouteIdentity &&
                    SelectedRoute.Started != null && route.Started == null)
                {
                    route.Started = SelectedRoute.Started;
                }
            }

            SelectedRoute = route;
            Presentation = RoutesManager.GetRouteUIPresentation(route);

            var logMsg = "SetSelectedRoute() - route: " + SelectedRoute.RouteName +
                                 " visits count: " + SelectedRoute.Visits.Count +
                                 " visitpairs count: " + SelectedRoute.VisitPairs.Count;
            Log(CalvaTo.NLog.Level.DEBUG, logMsg);
        }

        /// <summary>
        /// Updates the loadUnload visit.
        /// </summary>
        /// <param name="loadUnloadVisit">Load unload visit.</param>
        public void UpdateLoadUnloadVisit(JsonVisit loadUnloadVisit, Dictionary<JsonVisit, List<JsonPlannedPackage>> visitPackageDict, Action yesAction, Action noAction)
        {
            Log(CalvaTo.NLog.Level.TRACE, "UpdateLoadUnloadVisit()");

            mDb.SaveVisitState(loadUnloadVisit);
            UpdateVisit(loadUnloadVisit);
            SaveRouteState(SelectedRoute);
            UpdateChanges(loadUnloadVisit);

            if(loadUnloadVisit.IsLoadDone == true && loadUnloadVisit.IsUnloadDone == true)
            {
                CheckRouteEnd();
                return;
            }

            string title = string.Empty;
            // The question asked depends on which half is already done.
            string message = (loadUnloadVisit.IsLoadDone == true) ? Context.GetString(Resource.String.dlgLoadUnloadUnloadOrLoadActionQuestion) :
                                                                    Context.GetString(Resource.String.dlgLoadUnloadLoadOrUnloadActionQuestion);

            var yesNoDlg = new YesNoDialog(title, message, (senderAlert, args) =>
            {
                yesAction.Invoke();
            },
            (senderAlert, args) => 
            {
                loadUnloadVisit.Visited = true;

                IEnumerable<JsonPlannedPackage> pkgs = null;
                // The package set follows IsUnloadDone, while the code and task below follow
                // IsLoadDone. Example: load done and unload not done gives the drop packages, each
                // with a NoSuchDelivery exception and the drop task.
                if(loadUnloadVisit.IsUnloadDone == true)
                {
                    var loadVisitPairsAndPackages = GetLoadVisitPairsAndPackages(loadUnloadVisit);
                    pkgs = loadVisitPairsAndPackages?.SelectMany(kp => kp.Value);
                }
                else
                    pkgs = GetDropVisitPackagesFromPairs(loadUnloadVisit);

                string code = (loadUnloadVisit.IsLoadDone == true) ? $"{ExType.NoSuchDelivery}" : $"{ExType.NoSuchLoad}";
                string task = (loadUnloadVisit.IsLoadDone == true) ? "drop" : "pick";

                // The exceptions go onto SelectedVisit through UpdateExceptiontoVisit, one call
                // per package, with the package as the exception context.
                foreach (var pkg in pkgs)
                    UpdateExceptiontoVisit(code, task, package: pkg, acknowledgement: null, exContext: ExContext.Package);

                // Both flags are set after the exceptions are recorded, so the visit no longer
                // counts as half done when noAction runs.
                loadUnloadVisit.IsUnloadDone = true;
                loadUnloadVisit.IsLoadDone = true;

                noAction.Invoke();
            }, (Activity)Activity);

            yesNoDlg.Show();
        }

        /// <summary>
        /// Saves the and remove selected visit.
        /// </summary>
        public void SaveAndRemoveSelectedVisit(JsonVisit jv)
        {
            Log(CalvaTo.NLog.Level.TRACE, "RemoveSelectedVisit()");
            jv.Visited = true;
            var updVis = SelectedRoute.Visits.Where(v => v.VisitId == jv.VisitId).FirstOrDefault();
            if(updVis != null)
                updVis.Departed = jv.Departed;
            if (updVis != null)
                updVis.Visited = true;

            SaveRouteState(SelectedRoute);
            UpdateChanges(jv);
            CheckRouteEnd();
        }

        /// <summary>
        /// Checks the route end.
        /// </summary>
        private void CheckRouteEnd()
        {
            Log(CalvaTo.NLog.Level.TRACE, "CheckRouteEnd()");
        }

        /// <summary>
        /// Refreshes the list only while the fragment is attached and has an adapter. A given visit
        /// is first marked visited in the adapter. Barcodes are then refreshed, and the list is
        /// notified and redrawn. Any exception is logged.
        /// </summary>
        private void UpdateChanges(JsonVisit jv = null)
        {
            try
            {
                if (!IsDetached && recyclerAdapter != null)
                {
                    if (jv != null)
                        recyclerAdapter.UpdateVisited(jv);
                    recyclerAdapter.UpdateBarCodes();
                    recyclerAdapter.NotifyDataSetChanged();
                    recyclerView.Invalidate();
                }
            }
            catch (System.Exception ex)
            {
                ex.Log();
            }
        }

        /// <summary>
        /// Stamps Finished with the given time, or with the current time when none is given, and
        /// adds a location in the coordinate system named by the string passed. It saves the route
        /// and pops the back stack. When the fragment then detaches, OnDetach sees Finished and
        /// passes the route to RoutesActivity.EndRoute.
        /// </summary>
        private void EndRoute(DateTime endTime = default)
        {
            Log(NLog.Level.TRACE, "SelectedRouteFragment - EndRoute()");
            SelectedRoute.Finished = new JsonTimedEvent()
            {
                DT = (endTime == default(DateTime)) ? Utils.GetDateNow() : Utils.DateTime2String(endTime)
            };
            Utils.HandleLocation(SelectedRoute.Finished, "Wgs84");
            SaveRouteState(SelectedRoute);
            FragmentManager.PopBackStack();
        }

        private void StartRoute(Action afterAction = null)
        {
            try
            {
                Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - StartRoute()");

                // Route polling starts as a fire-and-forget task; its result is neither awaited
                // nor checked.
                _ = Task.Run(async () => { await RoutesActivity.CurrentRoutesAct.PollRoutesAsync(false); }).ConfigureAwait(false);

                // The route is listed as a pending start until the server answers, and is taken
                // off the list again at the end of the continuation.
                mRequestOrderManager.Add2PendingRouteStarts(SelectedRoute);

                // Started is set locally before the server answers, so the list and the buttons
                // already behave as started. CancelStart clears it again when the start fails.
                SelectedRoute.Started = new JsonTimedEvent();
                SelectedRoute.Started.DT = Utils.GetDateNow();
                Utils.HandleLocation(SelectedRoute.Started, "Wgs84");

                ((RoutesActivity)GetAct()).StartRoute(SelectedRoute).ContinueWith(t=>
                {
                    try
                    {
                        var result = t.Result;
                        if (result.ContainsKey("success"))
                        {
                            Log(NLog.Level.DEBUG, "Start route success !!");

                            // The database update is posted to the database manager's handler
                            // instead of running on this thread.
                            mDb.Handler.Post(() =>
                            {
                                mDb.SetRouteStarted(SelectedRoute);
                            });

                            afterAction?.Invoke();
                        }
                        else if (result.ContainsKey("error"))
                        {
                            JsonProblem err = (JsonProblem)result["error"];
                            // A problem of this fixed type means another user has already reserved
                            // the route. Started is left in place, the route is marked Cancel and
                            // the screen pops back; it does not offer a retry.
                            if (err.Type == "tag:zaldazo.fi,2017:BrarolixMobile/problem/route-already-reserved")
                            {
                                Log(CalvaTo.NLog.Level.ERROR, "StartRoute() - Failed, Route already started");
                                ShowStartRouteButton(false);
                                ((Activity)GetAct()).RunOnUiThread(() =>
                                {
                                    string msg = GetString(Resource.String.msgRouteStartedByOther);
                                    ErrorDialogClass.ShowErrorDialog((Android.App.Activity)Activity, msg + "\n" + err.Title, (string)null, (System.EventHandler)null);
                                    SelectedRoute.Cancel = true;
                                    FragmentManager.PopBackStack();
                                });
                            }
                            else
                            {
                                ((Activity)GetAct()).RunOnUiThread(() =>
                                {
                                    // For any other problem, the local start is undone and the
                                    // start button shown again, so the user can retry.
                                    CancelStart();
                                    ShowStartRouteButton(true);
                                    Log(CalvaTo.NLog.Level.ERROR, "StartRoute() - Failed to start route");

                                    ErrorDialogClass.ShowErrorDialog((Android.App.Activity)Activity, err.Status.ToString() + "\n" + err.Detail, (string)null, (System.EventHandler)null);
                                });
                            }
                        }
                        else
                        {
                            CancelStart();
                            ShowStartRouteButton(true);
                            Log(CalvaTo.NLog.Level.ERROR, "StartRoute() - Failed to start route");
                            // The error dialog receives a flag that is true only when the failure
                            // came with an exception entry.
                            if (result.ContainsKey("exception"))
                            {
                                Log(CalvaTo.NLog.Level.ERROR, result["exception"].ToString());

                                ErrorDialogClass.ShowErrorDialog((Android.App.Activity)Activity, Error.ErrorFailedToStartRouteNoNetwork, (string)null, true);
                            }
                            else
                            {
                                ErrorDialogClass.ShowErrorDialog((Android.App.Activity)Activity, Error.ErrorFailedToStartRouteNoNetwork, (string)null, false);
                            }
                        }
                        mRequestOrderManager.RemoveFromPendingRouteStarts(SelectedRoute);
                    }
                    catch (System.Exception ex)
                    {
                        ex.Log();
                        throw;
                    }
                });
                
            }
            catch (System.Exception e)
            {
                Utils.Log(CalvaTo.NLog.Level.ERROR, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Undoes the local start set by StartRoute, so the button logic and IsRouteStarted treat
        /// the route as not started.
        /// </summary>
        private void CancelStart()
        {
           SelectedRoute.Started = null;
        }

        /// <summary>
        /// True exactly when Started is set.
        /// </summary>
        private bool IsRouteStarted()
        {
            if (SelectedRoute.Started != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Gets the drop visit packages from pairs.
        /// </summary>
        /// <returns>The drop visit packages across all pairs with matching drop visit Id.</returns>
        /// <param name="visit">Drop visit.</param>
        private List<JsonPlannedPackage> GetDropVisitPackagesFromPairs(JsonVisit visit)
        {
            var pairs = SelectedRoute.VisitPairs.Where(vp => vp.dropVisitId == visit.VisitId).ToList();
            var pkgs = pairs.Where(vp => vp.planPkgs != null).SelectMany(vp => vp.planPkgs).ToList();
            var unplPkgs = pairs.Where(vp => vp.unplPkgs != null).SelectMany(vp => vp.unplPkgs).ToList();

            pkgs.AddRange(unplPkgs);
            return pkgs;
        }

        /// <summary>
        /// Gets the load visit packages from pairs.
        /// </summary>
        /// <returns>The load visit packages across all pairs with matching load visit Id.</returns>
        /// <param name="loadVisit">Load visit.</param>
        public Dictionary<JsonVisit, List<JsonPlannedPackage>> GetLoadVisitPairsAndPackages(JsonVisit loadVisit, JsonRoute setRoute = null)
        {
            if (setRoute != null)
                SelectedRoute = setRoute;

            var result = new Dictionary<JsonVisit, List<JsonPlannedPackage>>();
            Func<int, JsonVisit> GetVisitWithId = (Id) => SelectedRoute.Visits.Find(v => v.VisitId == Id);

            try
            {
                // Select is lazy, so lookup failures only surface during the foreach and are
                // caught by the surrounding try.
                var pairs = SelectedRoute.VisitPairs
                                        .Where(vp => vp != null)
                                        .Where(vp => vp.pickVisitId == loadVisit.VisitId)
                                        .Select(vp => new Tuple<JsonVisit, List<JsonPlannedPackage>, List<JsonPlannedPackage>>(GetVisitWithId(vp.dropVisitId), vp.planPkgs, vp.unplPkgs));
                foreach (var visitPair in pairs)
                {
                    var dropVisit = visitPair.Item1;
                    var planPkgs = visitPair.Item2;
                    var unplPkgs = visitPair.Item3;

                    if (dropVisit != null)
                    {
                        if (!result.ContainsKey(dropVisit))
                            result[dropVisit] = new List<JsonPlannedPackage>();
                        result[dropVisit].AddUnique(planPkgs, Extensions.JppCompareByPackageIdentity);
                        if (unplPkgs != null)
                            result[dropVisit].AddUnique(unplPkgs, Extensions.JppCompareByPackageIdentity);
                    }
                }

                return result;
            }
            catch(System.Exception ex)
            {
                ex.Log();
                return result;
            }
        }

        /// <summary>
        /// Adapters the click handler.
        /// </summary>
        public void AdapterClickHandler(object visitedStop, int position, View view, ActionEvent actEv, bool loadUnloadMode)
        {
            JsonVisit visit = (JsonVisit)visitedStop;
            SelectedVisit = visit;
            RouteScanNeed.CurrentVisitId = visit.VisitId;

            if (SelectedRoute == null)
                return;

            // Update packages under visit
            if(!mDb.UpdateJsonRoutePackages(ref selectedRoute))
            {
                Toast.MakeText(Activity, "Reitti poistettiin", ToastLength.Short).Show();
                Activity.OnBackPressed();
                return;
            }

            if (BrowsingMode)
            {
                OpenVisit(visit, position, actEv);
            }
            else if (SelectedRoute.Started != null)
            {
                Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - show visit");
                OpenVisit(visit, position, actEv);
            }
            else
            {
                var builder = CreateDialog(GetString(Resource.String.dlg_start_route_title), GetString(Resource.String.startRoutingReduced));
                builder.SetPositiveButton(GetString(Resource.String.dlgStartRouteMessagePositiveButton), (senderAlert, args) =>
                {
                    Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - START ROUTE, start pressed");
                    ShowStartRouteButton(false);

                    StartRoute(async () =>
                    {
                        var apiRoute = await RoutesUpdateMngr.Instance.UpdateRoute(SelectedRoute).ConfigureAwait(false);
                        CheckForChanges(apiRoute);
                    });
                    // Position indexes visitsList here. The visit is opened right away, without
                    // waiting for the server to confirm the start.
                    SelectedVisit = visitsList[position];
                    OpenVisit(visit, position, actEv, loadUnloadMode);
                    ShowStartRouteButton(false);
                });

                builder.SetNegativeButton(Context.GetString(Android.Resource.String.Cancel), (senderAlert, args) =>
                {
                    Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - START ROUTE, cancel pressed");
                });

                Android.App.Dialog dialog = builder.Create();
                dialog.Show();
            }
        }

        /// <summary>
        /// Opens the wizard fragment for load.
        /// </summary>
        private void OpenWizardForLoad(JsonVisit visit, bool ulMode = false, ActionEvent actEv = ActionEvent.LASTAUS)
        {
            WizardFragment wizardFragment = new WizardFragment(Activity, WizardFragment.WizardMode.Route, "pick",
                                                                WizardFragment.GetWizardLoadPhases(Activity, visit, SelectedRoute, dropVisitsAndPackages, Presentation, ulMode, actEv),
                                                                titleStr: $"Nouto: {visit.PlaceName}");
            wizardFragment.WizardVisit = visit;
            ((RoutesFragment)FragmentManager.FindFragmentByTag("routesFragment")).ShowFragment(wizardFragment, "WizardFragment");
        }

        /// <summary>
        /// Opens the wizard fragment for unload.
        /// </summary>
        private void OpenWizardForUnLoad(JsonVisit visit, List<JsonPlannedPackage> dropVisitPackages, bool ulMode = false, ActionEvent actEv = ActionEvent.LASTAUS)
        {
            WizardFragment wizardFragment = new WizardFragment(Activity, WizardFragment.WizardMode.Route, "drop",
                                                               WizardFragment.GetWizardDeliveryPhases(Activity, visit, SelectedRoute, dropVisitPackages, Presentation, ulMode, actEv),
                                                                titleStr: $"Toimitus: {visit.PlaceName}");
            wizardFragment.WizardVisit = visit;
            ((RoutesFragment)FragmentManager.FindFragmentByTag("routesFragment")).ShowFragment(wizardFragment, "WizardFragment");
        }

        /// <summary>
        /// Opens the visit.
        /// </summary>
        private void OpenVisit(JsonVisit visit, int position, ActionEvent actEv, bool loadUnloadMode = false)
        {
            var db = DatabaseManager.GetDatabaseManager();
            visit = db.GetLatestVisitData(visit);

            // A stop that loads and unloads keeps its event; actEv tells which half is opened.
            if (visit.ActionEvent != ActionEvent.LASTAUSPURKU)
                visit.ActionEvent = actEv;

            if (actEv == ActionEvent.LASTAUS)
            {
                dropVisitsAndPackages = GetLoadVisitPairsAndPackages(visit);

                if (visit.IsTerminal != true)
                {
                    OpenWizardForLoad(visit, loadUnloadMode, visit.ActionEvent);
                    return;
                }

                var frag = new LoadCargoFragment(loadUnloadMode);
                frag.SetVisitsAndPackages(visit, SelectedRoute, dropVisitsAndPackages, Presentation);
                OpenFragment(frag, "loadCargoFragment");
            }
            else if (actEv == ActionEvent.PURKU)
            {
                var dropVisitPackages = GetDropVisitPackagesFromPairs(visit);
                DatabaseManager.GetDatabaseManager().UpdateUnitLoadsFromDb(dropVisitPackages);
                // Duplicates are removed after the unit loads are refreshed from the database, so
                // the cleaned list holds the refreshed objects.
                dropVisitPackages = DuplicateCleaner.CleanDuplicates(dropVisitPackages);

                Action action = () =>
                {
                    unloadCargoFragment = new UnloadCargoFragment();
                    unloadCargoFragment.SetPackages(dropVisitPackages, visit, null);

                    ((RoutesFragment)FragmentManager.FindFragmentByTag("routesFragment")).ShowFragment(unloadCargoFragment, "unloadCargoFragment");
                };

                // With nothing to unload, the user only confirms arriving at the stop. Confirming
                // sends the place-visited request and, when the request succeeds, saves the visit
                // as visited.
                if (dropVisitPackages.Count == 0)
                {
                    AskToConfirmUnload(GetAct(), visit, SelectedRoute, position,
                        () =>
                        {
                            if (visit.ActionEvent == ActionEvent.LASTAUSPURKU)
                            {
                                if (visit.IsLoadDone == true) // If load has been done previously modify visit and send visited request
                                {
                                    if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(visit, SelectedRoute, GetAct()))
                                        SaveAndRemoveSelectedVisit(visit);
                                }
                                else
                                {
                                    // The load half is still open, so the user is asked about it
                                    // first; the visited request is sent only on the path where
                                    // the load is skipped.
                                    UpdateLoadUnloadVisit(visit, null, () => { }, () =>
                                    { // Send visited request when load has been done
                                        if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(visit, SelectedRoute, GetAct()))
                                            SaveAndRemoveSelectedVisit(visit);
                                    });
                                }
                            }
                            else
                            {
                                if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(visit, SelectedRoute, GetAct()))
                                {
                                    SaveAndRemoveSelectedVisit(visit);
                                }
                            }
                        },
                        () => { }, pShowScanOption: true); // Empty else/no action
                    return;
                }

                if (visit.IsTerminal != true)
                {
                    OpenWizardForUnLoad(visit, dropVisitPackages, loadUnloadMode, visit.ActionEvent);
                    return;
                }

                action.Invoke();
            }
        }

        /// <summary>
        /// Static, so other screens can reuse the same confirmation. Without pNeedsScans the
        /// message only names the place. With it, the message also lists the identities still to be
        /// scanned, cut to 270 characters plus two dots. Example: a 300-character list becomes its
        /// first 270 characters followed by the dots. The yes choice runs pYesAction; cancel and
        /// scan both run pNoAction.
        /// </summary>
        public static void AskToConfirmUnload(RoutesActivity pAct, JsonVisit pVisit, JsonRoute pSelectedRoute, int pPosition, Action pYesAction, Action pNoAction = null, bool pShowScanOption = false, bool pNeedsScans = false, List<JsonPlannedPackage> pNeedScannPacks = null)
        {
            string msg = "";
            if(!pNeedsScans)
                msg = pAct.GetString(Resource.String.lahdetaankoPurkamaan) + " " + pVisit.PlaceName;
            else
            {
                int msgLimit = 270;
                string pkgNames = pNeedScannPacks == null ? "" : string.Join(" ", pNeedScannPacks.Select(p => p.PackageIdentity));
                pkgNames = pkgNames.Length < msgLimit ? pkgNames : pkgNames.Substring(0, msgLimit) + "..";

                msg = string.Format(pAct.GetString(Resource.String.unloadingConfirmationRfid), pVisit.PlaceName, pkgNames);
            }

            // Without the scan option, a plain two-button dialog is shown and the method returns.
            if (!pShowScanOption)
            {
                var yesNoDlg = new YesNoDialog(pAct.GetString(Resource.String.unloading), msg, (senderAlert, args) => {
                    pAct.Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - PURKU pressed");

                    pYesAction.Invoke();
                },
                (senderAlert, args) => {
                    pAct.Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - PURKU cancel pressed");
                    pNoAction?.Invoke();
                }, pAct);

                yesNoDlg.Show();
                return;
            }

            // The three-button variant differs only in its labels and trace messages; its second
            // and third handlers both call pNoAction.
            var yesNoNeutDlg = new YesNoNeutralDialog(pAct.GetString(Resource.String.unloading), msg, 
                                                        pAct.GetString(Resource.String.scan), pAct.GetString(Resource.String.ok), pAct.GetString(Resource.String.batchScanOptionCancel),
                (senderAlert, args) => {
                    pAct.Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - PURKU pressed");
                    pYesAction.Invoke();
                },
                (senderAlert, args) => {
                    pAct.Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - PURKU cancel pressed");
                    pNoAction?.Invoke();
                },
                (senderAlert, args) => {
                    pAct.Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - PURKU scanning pressed");
                    pNoAction?.Invoke();
                }, pAct);

            yesNoNeutDlg.Show();
        }

        /// <summary>
        /// Returns a builder with no buttons, so the caller adds them before Create. A null title
        /// leaves the dialog without a title.
        /// </summary>
        private AndroidX.AppCompat.App.AlertDialog.Builder CreateDialog(string title, string message)
        {
            var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity);
            builder.SetTitle(title);
            builder.SetMessage(message);
            return builder;
        }

        /// <summary>
        /// Removes an exception to a visit in route.
        /// </summary>
        /// <param name="selectedPackage">Selected package</param>
        /// <param name="jsonException">Json exception</param>
        public void RemoveExceptionFromVisit(JsonPlannedPackage selectedPackage, JsonException jsonException, string task = null)
        {
            if (selectedPackage != null && SelectedVisit.Exceptions != null)
            {
                JsonException exceptionToRemove = SelectedVisit.Exceptions.FirstOrDefault(ex => ex.PackageIdent == selectedPackage.PackageIdentity && ex.Task == task);
                if (exceptionToRemove != null)
                {
                    SelectedVisit.Exceptions.Remove(exceptionToRemove);
                    UpdateVisit(SelectedVisit);
                }
            }
        }

        /// <summary>
        /// Removes an exception from visit and all its packages.
        /// </summary>
        /// <param name="selectedPackage">Selected package</param>
        /// <param name="jsonException">Json exception</param>
        public void RemoveVisitExceptionFromVisit(JsonPlannedPackage selectedPackage, JsonException jsonException, string task = null)
        {
            if (selectedPackage != null && SelectedVisit.Exceptions != null)
            {
                JsonException exceptionToRemove = SelectedVisit.Exceptions.FirstOrDefault(ex => ex.PackageIdent == selectedPackage.PackageIdentity && ex.CargoName == null && ex.Task == task);
                if (exceptionToRemove != null)
                {
                    SelectedVisit.Exceptions.Remove(exceptionToRemove);
                    UpdateVisit(SelectedVisit);
                }
            }
        }


        /// <summary>
        /// Updates the visit with new exception.
        /// </summary>
        /// <returns>List of updated json exceptions</returns>
        /// <param name="code">Code</param>
        /// <param name="task">Task</param>
        /// <param name="info">Info</param>
        /// <param name="package">Package</param>
        /// <param name="unkPkgIdent">Package identity of unknown package</param>
        /// <param name="imageUri">Image uri</param>
        /// <param name="acknowledgement">Acknowledgement</param>
        /// <param name="removeUnitLoads">If true, unit load packages are skipped for multiple packages</param>
        /// <param name="exContext">Exception execution context</param>
        public List<JsonException> UpdateExceptiontoVisit(string code, string task, string info = null, JsonPlannedPackage package = null, string unkPkgIdent = null, string imageUri = null, JsonCustomerAcknowledgement acknowledgement = null, bool forMultiplePackages = false, bool removeUnitLoads = false, ExContext? exContext = default(ExContext?))
        {
            var updatedExceptions = new List<JsonException>();
            
            if (acknowledgement != null && acknowledgement.Signature != null && acknowledgement.Signature.Base64 != null)
            {
                if (SelectedVisit.CustomerAcknowledgements == null)
                    SelectedVisit.CustomerAcknowledgements = new List<JsonCustomerAcknowledgement>();
                SelectedVisit.CustomerAcknowledgements.Add(acknowledgement);
            }

            if (forMultiplePackages)
            {
                // A package with no child packages falls through to the single-exception path
                // below, even in multi-package mode.
                if (package?.Packages?.Count > 0)
                {
                    if (SelectedVisit.Exceptions == null)
                        SelectedVisit.Exceptions = new List<JsonException>();
                    
                    foreach (var pack in package.Packages)
                    {
                        // With removeUnitLoads set, children whose identity starts with this
                        // prefix get no exception.
                        if (removeUnitLoads && pack.PackageIdentity.StartsWith("LPKY"))
                            continue;
                        
                        var exception = new JsonException();
                        exception.PackageIdent = pack.PackageIdentity;
                        exception.Code = code;
                        exception.Info = info;
                        exception.Task = task;
                        exception.ExContext = exContext;

                        // The task is written to the child package and to the visit's copy of it,
                        // so both show the same task.
                        pack.Task = task;

                        JsonPlannedPackage pkgInVisit = SelectedVisit.Packages.FirstOrDefault(pkg => pkg.PackageIdentity == pack.PackageIdentity);
                        if (pkgInVisit != null)
                            pkgInVisit.Task = task;
                        
                        // Keeps repeated calls from stacking duplicates. An existing match is left
                        // as it is, with its Info unchanged, and is not returned.
                        if (!exceptionExistsAlready(exception))
                        {
                            SelectedVisit.Exceptions.Add(exception);
                            updatedExceptions.Add(exception);
                        }
                    }

                    UpdateVisit(SelectedVisit);
                    return updatedExceptions;
                }
            }

            JsonException exceptionToUpdate = null;
            bool isNewException = false;

            // A freshly created list cannot hold a match, so the lookup is skipped and a new
            // exception follows.
            if (SelectedVisit.Exceptions == null)
                SelectedVisit.Exceptions = new List<JsonException>();
            else if (package != null)
            {
                // The lookup key is the package identity when there is one, otherwise the cargo
                // name with a null identity, then the unknown-package identity, and with none of
                // these a visit-level exception where both are null. Example: a second call with
                // the same code for package P1 finds the first exception, so the list keeps one
                // entry.
                if (package.PackageIdentity != null)
                    exceptionToUpdate = SelectedVisit.Exceptions.FirstOrDefault(e => e.Code == code && e.PackageIdent == package.PackageIdentity);
                else if (package.PackageIdentity == null && package.CargoName != null)
                    exceptionToUpdate = SelectedVisit.Exceptions.FirstOrDefault(e => e.Code == code && e.PackageIdent == null && e.CargoName == package.CargoName);
            }
            else if (unkPkgIdent != null)
                exceptionToUpdate = SelectedVisit.Exceptions.FirstOrDefault(e => e.Code == code && e.PackageIdent == unkPkgIdent);
            else
                exceptionToUpdate = SelectedVisit.Exceptions.FirstOrDefault(e => e.Code == code && e.PackageIdent == null && e.CargoName == null);

            if (exceptionToUpdate == null)
            {
                exceptionToUpdate = new JsonException();
                isNewException = true;
            }

            // Existing exceptions are overwritten, including Info, so passing null info clears
            // earlier text.
            exceptionToUpdate.Code = code;
            exceptionToUpdate.Info = info;
            exceptionToUpdate.Task = task;
            exceptionToUpdate.ExContext = exContext;

            // Images accumulate; each call that brings a non-empty uri appends one more image.
            if (imageUri?.Length > 0)
            {
                var image = new JsonImage();
                image.ImageUri = imageUri;
                if (exceptionToUpdate.Images == null)
                    exceptionToUpdate.Images = new List<JsonImage>();
                exceptionToUpdate.Images.Add(image);
            }

            if (package != null)
            {
                if (package.CargoName != null)
                    exceptionToUpdate.CargoName = package.CargoName;
                if (package.PackageIdentity != null)
                    exceptionToUpdate.PackageIdent = package.PackageIdentity;
            }
            else if (unkPkgIdent != null)
                exceptionToUpdate.PackageIdent = unkPkgIdent;

            if (isNewException)
                SelectedVisit.Exceptions.Add(exceptionToUpdate);

            UpdateVisit(SelectedVisit);
            updatedExceptions.Add(exceptionToUpdate);

            UpdateExceptionToPkg(exceptionToUpdate, package); 

            return updatedExceptions;
        }

        /// <summary>
        /// Replaces the package's exception list with just this exception, then asks the database
        /// manager to store the package's exception task. A null package does nothing.
        /// </summary>
        private void UpdateExceptionToPkg(JsonException exception, JsonPlannedPackage package)
        {
            if (package == null)
                return;

            package.Exceptions = new List<JsonException> { exception };
            DatabaseManager.GetDatabaseManager().SetPackageExceptionTask(package);
        }

        /// <summary>
        /// Treats two exceptions as the same when code, package identity, cargo name and task are
        /// all equal; Info and images are not compared.
        /// </summary>
        private bool exceptionExistsAlready(JsonException newExcept)
        {
            var updEx = SelectedVisit.Exceptions.FirstOrDefault(e => e.Code == newExcept.Code && e.PackageIdent == newExcept.PackageIdent && e.CargoName == newExcept.CargoName && e.Task == newExcept.Task);
            return updEx != null;
        }
    }
}
