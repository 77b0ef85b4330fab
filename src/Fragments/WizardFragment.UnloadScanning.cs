/*
 * Drives three wizard steps for route visits: finishing a load or load-unload visit, picking a
 * terminal place, and scanning packages off the vehicle at an unload visit. LoadSummaryPhase's
 * DoLoadDoneAction stamps arrival and departure times on the load visit and copies the packages
 * collected per visit into it. It then queues the visit through RequestOrderManager, starts the
 * visit service and removes the visit from SelectedRouteFragment before navigating back.
 * PlacePhase loads a place list from PlacesMngr when its text field is touched and stores the
 * chosen place in its visit manager. UnloadScanningPhase inflates its layout, lists the manager's
 * packages in an UnloadAdapter and hands each scan to a ScannResultManager, which reads the visit
 * and its packages back through the IScannResultUser members. Static state
 * (WizardFragment.Current, UnloadScanningPhase.Current and Paused, PlacePhase.Status) ties these
 * pieces together, so other code reaches whichever phase last set it.
 */
using System;
using CalvaTo.NLog;
using AndroidX.ViewPager.Widget;
using Android.Views;
using Android.Content;
using CalvaTo.Managers;
using Android.Widget;
using AndroidX.Fragment.App;
using System.Collections.Generic;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Android.Graphics;
using Android.Provider;
using System.Linq;
using Android.Runtime;
using Android.Views.InputMethods;
using AndroidX.AppCompat.Widget;
using Java.Lang;
using CalvaTo.MLKit;
using CalvaTo.utils;
using Activity = Android.App.Activity;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using Newtonsoft.Json;
using System.Reflection.Emit;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// Rakentaa ruoturien wizardin, joka koostuu useasta vaiheesta.
    /// </summary>
    public partial class WizardFragment : FragmentLogger, ViewPager.IOnPageChangeListener
    {
        internal partial class LoadSummaryPhase : WizardFragment.Phase
        {
            /// <summary>
            /// Finishes the load step. A plain load, or a load-unload whose unload is already done,
            /// is completed and saved at once. A load-unload with the unload still open is handed
            /// to UpdateLoadUnloadVisit, which gets two navigation callbacks. Navigating back
            /// afterwards depends on which path ran.
            /// </summary>
            private void DoLoadDoneAction()
            {
                // Captured before the try block so both callbacks below and the final navigation
                // check use the same fragment manager.
                FragmentManager fragMg = SelectedRouteFragment.Current.FragmentManager;

                // The branch choice below reads the event taken from the visit manager, not the
                // one the visit carried before.
                loadVisit.ActionEvent = this.VisitMngr.ActionEvent;
                try
                {
                    RoutesActivity act;
                    SelectedRouteFragment selectedRouteFragment = SelectedRouteFragment.Current;
                    // Both conditions need at least one visit. With an empty visits collection
                    // neither branch runs, and only the navigation check at the end applies.
                    if ((visits.Count > 0 && loadVisit.ActionEvent == ActionEvent.LASTAUS) || (visits.Count > 0 &&
                       loadVisit.ActionEvent == ActionEvent.LASTAUSPURKU && loadVisit.IsUnloadDone == true))
                    {
                        // Arrival and departure get the same current time, because the visit is
                        // completed in one step rather than being arrived at and left separately.
                        loadVisit.Arrived = new JsonTimedEvent();
                        loadVisit.Arrived.DT = Utils.GetDateNow();
                        loadVisit.Departed = new JsonTimedEvent();
                        loadVisit.Departed.DT = Utils.GetDateNow();

                        // A successful pick copies only scanned packages. Otherwise every
                        // collected package is copied, scanned or not.
                        if (SuccesfulPick)
                        {
                            CopyScanns(loadVisit, visitsAndPackages);
                        }
                        else
                        {
                            CopyPacks(loadVisit, visitsAndPackages);
                        }
                        // Order matters here: the visit is queued as pending and the service is
                        // started before Visited is set and the visit is removed. Visited = true
                        // is also what lets the navigation check at the end pop back for a
                        // load-unload visit.
                        RequestOrderManager.GetRequestOrderManager().Add2PendingVisits(selectedRoute, loadVisit);
                        RoutesActivity.CurrentRoutesAct.StartService(loadVisit, selectedRoute, "visit");
                        loadVisit.Visited = true;
                        selectedRouteFragment.SaveAndRemoveSelectedVisit(loadVisit);
                    }
                    else if (visits.Count > 0 && loadVisit.ActionEvent == ActionEvent.LASTAUSPURKU)
                    {
                        // The load half is marked done here, but the visit is not set Visited. The
                        // navigation check after the try block therefore skips popping, and the
                        // callbacks below do it instead.
                        loadVisit.IsLoadDone = true;
                        act = RoutesActivity.CurrentRoutesAct;
                        // The first callback only navigates back. The second also completes the
                        // visit the same way as the branch above, but it always copies scanned
                        // packages only, whatever SuccesfulPick says.
                        selectedRouteFragment.UpdateLoadUnloadVisit(loadVisit, visitsAndPackages, () =>
                        {
                            if (fragMg.BackStackEntryCount > 0)
                            {
                                fragMg.PopBackStack(); 
                            }
                            else
                            {
                                WizardFragment.Current.Activity.OnBackPressed();
                            }
                        }, () =>
                        {
                            loadVisit.Arrived = new JsonTimedEvent();
                            loadVisit.Arrived.DT = Utils.GetDateNow();
                            loadVisit.Departed = new JsonTimedEvent();
                            loadVisit.Departed.DT = Utils.GetDateNow();
                            CopyScanns(loadVisit, visitsAndPackages);
                            RequestOrderManager.GetRequestOrderManager().Add2PendingVisits(selectedRoute, loadVisit);
                            act.StartService(loadVisit, selectedRoute, "visit");
                            loadVisit.Visited = true;
                            selectedRouteFragment.SaveAndRemoveSelectedVisit(loadVisit);
                            if (fragMg.BackStackEntryCount > 0)
                            {
                                fragMg.PopBackStack();
                            }
                            else
                            {
                                WizardFragment.Current.Activity.OnBackPressed();
                            }
                        });
                    }
                }
                catch (System.Exception e)
                {
                    // Exceptions are logged and swallowed. The navigation check below still runs,
                    // so a plain load pops back even after a failure.
                    Utils.Log(CalvaTo.NLog.Level.ERROR, "ButtonLoadDone_Click() - Exception: {0}", new object[] { e.ToString() });
                }

                // This pops back for every event except a load-unload that is not yet Visited.
                // That case is left to the UpdateLoadUnloadVisit callbacks, which avoids popping
                // twice.
                if (loadVisit.ActionEvent != ActionEvent.LASTAUSPURKU ||
                    (loadVisit.ActionEvent == ActionEvent.LASTAUSPURKU && loadVisit.Visited))
                {
                    if (fragMg.BackStackEntryCount > 0)
                    {
                        fragMg.PopBackStack();
                    }
                    else
                    {
                        WizardFragment.Current.Activity.OnBackPressed();
                    }
                }
            }

            /// <summary>
            /// Flattens every package list in the dictionary into the visit's Packages, creating
            /// the list if it is null. There is no duplicate check, so packages already present are
            /// appended again.
            /// </summary>
            private void CopyPacks(JsonVisit loadVisit, Dictionary<JsonVisit, List<JsonPlannedPackage>> vap)
            {
                // SelectMany concatenates the per-visit lists in dictionary order. For example,
                // lists of 2 and 3 packages add 5 entries.
                IEnumerable<JsonPlannedPackage> packs = vap.SelectMany(kvp => kvp.Value);
                if (loadVisit.Packages == null)
                {
                    loadVisit.Packages = new List<JsonPlannedPackage>();
                }
                foreach (JsonPlannedPackage jpp in packs)
                {
                    loadVisit.Packages.Add(jpp);
                }
            }

            private void CopyScanns(JsonVisit loadVisit, Dictionary<JsonVisit, List<JsonPlannedPackage>> vap)
            {
                IEnumerable<JsonPlannedPackage> packs = vap.SelectMany(kvp => kvp.Value);
                if (loadVisit.Packages == null)
                {
                    loadVisit.Packages = new List<JsonPlannedPackage>();
                }
                foreach (JsonPlannedPackage jpp in packs)
                {
                    // A package is kept if either flag is set, so a package scanned only at unload
                    // still counts. For example, with 5 packages of which 2 have Scanned and 1 has
                    // UnloadScanned, 3 are added.
                    if (jpp.Scanned || jpp.UnloadScanned)
                    {
                        loadVisit.Packages.Add(jpp);
                    }
                }
            }

            /// <summary>
            /// Sets up SignatureActivity's static handlers and sign mode, then starts it from a
            /// background task using WizardFragment.Current's activity.
            /// </summary>
            private void RunSignatureActivity()
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    SignatureActivity.ClearOkHandlers();
                    SignatureActivity.OnOKButtonPressed += SignatureTaken;
                    SignatureActivity.AllowExitWithoutSigning += () => false;
                    SignatureActivity.ClearOkHandlers();
                    SignatureActivity.SignMode = SignatureActivity.SignatureMode.None;

                    var signIntent = new Intent(WizardFragment.Current.Activity, typeof(SignatureActivity));
                    WizardFragment.Current.StartActivity(signIntent);
                });
            }

            private void SignatureTaken((string, string, string, List<string>) obj)
            {
            }

            /// <summary>
            /// Paints both answer buttons light gray.
            /// </summary>
            private void ButtonsToGray()
            {
                List<Button> buttons = new List<Button>();
                buttons.Add(BtnYes);
                buttons.Add(BtnNo);

                foreach (var button in buttons)
                {
                    button.SetBackgroundColor(Color.LightGray);
                }
            }
        }

        internal class PlacePhase : WizardFragment.Phase
        {
            /// <summary>
            /// Set on the first touch and cleared by a background task after 1000 ms. Repeated
            /// touch events within that second are ignored, so only one place dialog opens.
            /// </summary>
            private bool handlingTouch = false;

            public TextView PlaceTitle { get; set; }
            public EditText PlaceEditTxt { get; set; }
            public ScrollView ScrollView1 { get; set; }
            public LinearLayout RouteChainsContainer { get; set; }
            public ProgressBar ProgressBar { get; set; }
            public TextView TextViewRouteChainsContainerEmptyList {  get; set; }

            /// <summary>
            /// The optional status is written into the static Status, so the most recently
            /// constructed PlacePhase decides the place list for every instance.
            /// </summary>
            public PlacePhase(
                WizardFragment.FreeScannVisitMngr visitMngr, string name, Context context, bool addNxtPrev = false, RoutesActivity.ScannedPackageStatus? status = null)
                : base(name, context, addNxtPrev) {
                this.VisitMngr = visitMngr;
                Status = status;
            }
            public WizardFragment.FreeScannVisitMngr VisitMngr { get; }
            public static RoutesActivity.ScannedPackageStatus? Status { get; set; }
            public View Layout { get; private set; }

            /// <summary>
            /// Returns early when the place field already exists in the page, so repeated
            /// instantiation does not inflate and add the layout a second time.
            /// </summary>
            public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container) {
                if (LL.FindViewById(Resource.Id.editPlaceTitle) != null) {
                    return;
                }
                Layout = inflater.Inflate(Resource.Layout.custom_place_dialog, null);
                PlaceTitle = Layout.FindViewById<TextView>(Resource.Id.textViewIdent);
                PlaceEditTxt = Layout.FindViewById<EditText>(Resource.Id.editPlaceTitle);
                ScrollView1 = Layout.FindViewById<ScrollView>(Resource.Id.scrollView1);
                RouteChainsContainer = Layout.FindViewById<LinearLayout>(Resource.Id.routeChainsContainer);
                ProgressBar = Layout.FindViewById<ProgressBar>(Resource.Id.progressBar1);
                PlaceTitle.Text = "Paikka";
                PlaceTitle.Hint = "Terminaali johon luenta liittyy";
                PlaceTitle.Focusable = false;
                PlaceTitle.Visibility = ViewStates.Visible;
                PlaceEditTxt.Visibility = ViewStates.Visible;
                PlaceEditTxt.Hint = "Terminaali johon luenta liittyy";
                ScrollView1.Visibility = ViewStates.Visible;
                RouteChainsContainer.Visibility = ViewStates.Visible;
                ProgressBar.Visibility = ViewStates.Gone;
                PlaceEditTxt.Touch += EditTextSelectedPackageType_OnTouch;
                LL.AddView(Layout);
            }

            /// <summary>
            /// Loads places for the current Status, shows them in a ListViewSelectFragment and
            /// writes the chosen place back. The field stays disabled while the list loads.
            /// </summary>
            private async void EditTextSelectedPackageType_OnTouch(object sender, System.EventArgs e) {
                if (handlingTouch) {
                    return;
                }
                handlingTouch = true;
                // The reset task is not awaited: the debounce lasts a fixed second, whether or not
                // loading finishes sooner.
                System.Threading.Tasks.Task.Run(async () => {
                    await System.Threading.Tasks.Task.Delay(1000);
                    handlingTouch = false;
                }).ConfigureAwait(false);
                PlaceEditTxt.Enabled = false;

                List<JsonPlace> places = null;
                // A null status and any status outside the three listed cases both use the
                // unit-load delivery terminal list. Only GroundLoading, DeliveryLoading and
                // UnloadToTerminal use the driver's parcel status places.
                if (Status == null) {
                    places = await PlacesMngr.Instance.GetPlacesUnitloadDeliveryTerminal(false);
                } else {
                    switch (Status) {
                        case RoutesActivity.ScannedPackageStatus.GroundLoading:
                        case RoutesActivity.ScannedPackageStatus.DeliveryLoading:
                        case RoutesActivity.ScannedPackageStatus.UnloadToTerminal:
                            // ConfigureAwait(true) keeps the continuation on the captured context,
                            // so the view updates after the switch run on the UI thread.
                            places = await PlacesMngr.Instance.GetPlacesParcelStatusForDriver(false).ConfigureAwait(true);
                            break;
                        default:
                            places = await PlacesMngr.Instance.GetPlacesUnitloadDeliveryTerminal(false);
                            break;
                    }
                }
                // With no list, the field is enabled again and no dialog is shown.
                if (places == null) {
                    PlaceEditTxt.Enabled = true;
                    return;
                }

                var act = Utils.GetActiveActivity();
                ListViewSelectFragment<JsonPlace> dialog = new ListViewSelectFragment<JsonPlace>("Paikan valinta", false);
                dialog.Items = places;
                // On selection the routes fragment pops its back stack, which closes the dialog
                // shown below.
                dialog.ItemSelected = () => {
                    var rf = (RoutesFragment)WizardFragment.Current.FragmentManager.FindFragmentByTag("routesFragment");
                    rf.FragmentManager.PopBackStack();
                };
                // The selected place is stored on the visit manager, which is where later steps
                // read it, and its name is shown in the field.
                dialog.ItemReturnWithItem = (JsonPlace selItem) => {

                    VisitMngr.PSelectedPlace = selItem;
                    this.PlaceEditTxt.Text = selItem.Name;
                };
                var routesFragment = (RoutesFragment)WizardFragment.Current.FragmentManager.FindFragmentByTag("routesFragment");
                routesFragment.ShowFragment(dialog, "ListViewSelectFragment");
                // Re-enabled as soon as the dialog is shown, not when it closes. The touch
                // debounce still limits repeat openings.
                PlaceEditTxt.Enabled = true;
            }
        }


        internal class UnloadExceptionPhase
        {
            public UnloadExceptionPhase()
            {
            }
        }

        internal partial class UnloadScanningPhase : WizardFragment.VisitPhase, IScannResultUser
        {
            protected AndroidX.RecyclerView.Widget.RecyclerView.LayoutManager layoutManager;

            private UnitsScanFragment.ScanMode _scanMode = UnitsScanFragment.ScanMode.Unload;

            private UnloadAdapter recyclerAdapter;

            private ScannResultManager mScanResHndlr;

            private bool mEnableOverFlow;
            /// <summary>
            /// Scans of packages not in the plan are added without asking, which is why
            /// AddUnplannedPackage has nothing to do.
            /// </summary>
            public IScannResultUser.UnplannedLoadPkgScheme GetUnplannedLoadScheme()
            {
                return IScannResultUser.UnplannedLoadPkgScheme.SilentlyAdd;
            }
            public void AddUnplannedPackage(string barcode)
            {
                //Handled in Handle Result
            }

            public LinearLayout BottomControls { get;set; }
            public TextView Totals { get;set; }
            public LinearLayout LlAdditionalInfo { get;set; }
            public LinearLayout LlExceptionSpinner { get;set; }
            public Spinner ExceptionsSpinner { get;set; }
            public ImageButton RemoveExceptionButton { get;set; }
            public ImageButton RemoveExceptionButtonDisab { get;set; }
            public TextView TextViewExceptionIntro { get;set; }
            public EditText EditTextAdditionalInfo { get;set; }
            public AppCompatButton ButtonScan { get;set; }
            public AppCompatButton ButtonDone { get;set; }
            public View ViewSpace { get;set; }
            public LinearLayout LlContent { get;set;}
            public TextView TvAcknowledgementReceived { get;set; }
            public TextView TvPackagesToScan { get;set; }
            public RecyclerView RecycleViewPackages { get;set; }

            /// <summary>
            /// Uusi pakkausten purkuvaihe purkuerilläänostoineen ja purkupoikkeamineen.
            /// </summary>
            /// <param name="visitMngr"></param>
            /// <param name="name"></param>
            /// <param name="context"></param>
            /// <param name="pDropVisitPackages"></param>
            /// <param name="pVisit"></param>
            /// <param name="layoutId"></param>
            /// <param name="addNxtPrev"></param>
            public UnloadScanningPhase(WizardFragment.VisitMngr visitMngr, string name, Context context, List<JsonPlannedPackage> pDropVisitPackages, JsonVisit pVisit, int layoutId = Resource.Layout.unload_scanning_phase, bool addNxtPrev = false)
                : base(visitMngr, name, context, addNxtPrev) {
                // The drop visit's packages are stored on the shared visit manager rather than in
                // this phase. VisitsAndPackages and the adapter read them from there.
                this.VisitMngr.PUnloadVisitPackages = pDropVisitPackages;
                Visit = pVisit;
                LayoutId = layoutId;
            }
            /// <summary>
            /// Depends on OnInstantiateItem having assigned the buttons. In browsing mode both are
            /// disabled, so nothing can be scanned or finished.
            /// </summary>
            public override void OnSelected() {

                UnitsScanFragment.ShowExceps = false;
                if (SelectedRouteFragment.BrowsingMode) {
                    ButtonScan.Enabled = false;
                    ButtonDone.Enabled = false;
                }
                else {
                    ButtonScan.Enabled = true;
                    ButtonDone.Enabled = true;
                }

                base.OnSelected();
            }

            public override void OnExited() {
                // Hides the overflow menu item when leaving this step. The null check covers the
                // case where the menu was never created.
                WizardFragment.Current.MOverFlow?.SetVisible(false);
                base.OnExited();
            }


            /// <summary>
            /// Only the overflow action is handled, and other menu items are ignored. This does not
            /// call the base implementation.
            /// </summary>
            public override void OnOptionsItemSelected(IMenuItem item) {
                if (item.ItemId == Resource.Id.action_overflow) {
                    ShowOverFlowQuestion();
                }
            }
            /// <summary>
            /// Pyytää kuljettajaa vahvistamaan ylivuodon merkkaamisen.
            /// </summary>
            private void ShowOverFlowQuestion() {
                // Maps each answer's string resource to an action. The left answer runs
                // OverFlowActions, and the right answer closes the dialog without doing anything.
                var qid = Resource.String.overflow_question;
                Dictionary<int, System.Action> ansToAct = new Dictionary<int, System.Action>() {
                    { Resource.String.left, () => {
                        OverFlowActions();
                    }},
                    { Resource.String.right, () => {}}
                };

                var dialogFragment = new QuestionFragment((Activity)WizardFragment.Current.Activity, null, qid, ansToAct);
                var transaction = WizardFragment.Current.Activity.SupportFragmentManager.BeginTransaction();
                dialogFragment.Show(transaction, "questionFragment");
            }
            /// <summary>
            /// Pakottaa varmistamaan, että kaikki irrotukset ovat valmiita ennen ylivuodon merkkaamista.
            /// Jos kaikki tarvittavat lastaukset ovat valmiita, niin tiedot tallennetaan ylivuoto-statuksen
            /// myötä.
            /// </summary>
            private void OverFlowActions() {
                // Stops if any paired pickup visit is still open. The check shows its own error
                // dialog.
                if(!CheckAllLoadsAreDone())
                {
                    return;
                }
                // The visit's packages are replaced with the manager's full package list before
                // the overflow flag is set and the state is saved.
                Visit.Packages = VisitMngr.GetAllPkgs();
                var dbMan = DatabaseManager.GetDatabaseManager();
                Visit.OverflowMarked = true;
                dbMan.SaveVisitState(Visit);
                var fm = SelectedRouteFragment.Current.FragmentManager;
                // The selected route fragment is looked up before the back stack pop is queued,
                // and the same reference is used after the request below.
                var rFrg = fm.FindFragmentByTag("selectedRouteFragment");
                fm.PopBackStack();

                // The visit is removed from the selected route only when the place-visited request
                // reports success. Otherwise it stays in the route with OverflowMarked already
                // saved.
                if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(Visit,
                    SelectedRouteFragment.Current.SelectedRoute, RoutesActivity.CurrentRoutesAct)) {
                        ((SelectedRouteFragment)rFrg).SaveAndRemoveSelectedVisit(Visit);
                }
            }

            public View ScanningLayout { get; set; }
            public JsonVisit Visit { get; private set; }
            public int LayoutId { get; }
            public ScannResultManager MScanResHndlr {
                get
                {
                    return mScanResHndlr;
                }
            }


            /// <summary>
            /// Removes the same view that OnInstantiateItem filled, so the inflated layout leaves
            /// the pager container along with it.
            /// </summary>
            public override void DestroyItem(ViewGroup container, Java.Lang.Object view) {
                container.RemoveView(LL);
            }

            public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container) {
                // The scan button's id serves as the marker that the layout is already in place.
                // When it is found, nothing is inflated or wired again, and Current is left
                // unchanged.
                if (LL.FindViewById(Resource.Id.toScanParticularFragment) != null) {
                    return;
                }
                ScanningLayout = inflater.Inflate(LayoutId, null);
                // The layout is added before the lookups. Every FindViewById below searches this
                // inflated view, and a missing id leaves its property null.
                LL.AddView(ScanningLayout);
                BottomControls =  ScanningLayout.FindViewById<LinearLayout>(Resource.Id.bottomcontrols);
                Totals =  ScanningLayout.FindViewById<TextView>(Resource.Id.units_totals);
                LlAdditionalInfo =  ScanningLayout.FindViewById<LinearLayout>(Resource.Id.ll_AdditionalInfo);
                LlExceptionSpinner =  ScanningLayout.FindViewById<LinearLayout>(Resource.Id.llExceptionSpinner);
                ExceptionsSpinner =  ScanningLayout.FindViewById<Spinner>(Resource.Id.exceptions_spinner);
                RemoveExceptionButton =  ScanningLayout.FindViewById<ImageButton>(Resource.Id.removeExceptionButton);
                RemoveExceptionButtonDisab =  ScanningLayout.FindViewById<ImageButton>(Resource.Id.removeExceptionButtonDisab);
                TextViewExceptionIntro =  ScanningLayout.FindViewById<TextView>(Resource.Id.tv_exception_intro);
                EditTextAdditionalInfo =  ScanningLayout.FindViewById<EditText>(Resource.Id.editTextAdditionalInfo);
                ButtonScan =  ScanningLayout.FindViewById<AppCompatButton>(Resource.Id.toScanParticularFragment);
                ButtonDone =  ScanningLayout.FindViewById<AppCompatButton>(Resource.Id.boardingdone);
                ViewSpace =  ScanningLayout.FindViewById<View>(Resource.Id.view3);
                LlContent =  ScanningLayout.FindViewById<LinearLayout>(Resource.Id.CommentContentLayout);
                TvAcknowledgementReceived =  ScanningLayout.FindViewById<TextView>(Resource.Id.textViewAcknowledgementReceivedPackages);
                TvPackagesToScan =  ScanningLayout.FindViewById<TextView>(Resource.Id.textViewVerificationPackages);
                RecycleViewPackages =  ScanningLayout.FindViewById<RecyclerView>(Resource.Id.mRecyclerView);

                LlExceptionSpinner.Visibility = ViewStates.Gone;
                ExceptionsSpinner.Visibility = ViewStates.Gone;
                RemoveExceptionButton.Visibility = ViewStates.Gone;
                RemoveExceptionButtonDisab.Visibility = ViewStates.Gone;
                LlAdditionalInfo.Visibility = ViewStates.Gone;
                EditTextAdditionalInfo.Visibility = ViewStates.Gone;
                // Must run after RecycleViewPackages is found, because it sets that view's manager
                // and adapter.
                InitRecyclerView();
                ButtonScan.Click += ButtonScan_Click;
                // The done button is hidden here. OnSelected still enables or disables it, but it
                // stays invisible.
                ButtonDone.Visibility = ViewStates.Gone;
                InitScanning();
                // Set last, after scanning is initialised, so code that reaches this phase through
                // Current finds its handler and adapter ready.
                UnloadScanningPhase.Current = this;
            }
            public UnloadAdapter RecyclerAdapter {
                get
                {
                    return recyclerAdapter;
                }
            }

            /// <summary>
            /// Builds a vertical list over the manager's packages and routes item taps to
            /// RecyclerAdapter_ItemClick. Subclasses can override it.
            /// </summary>
            protected virtual void InitRecyclerView() {
                layoutManager = new AndroidX.RecyclerView.Widget.LinearLayoutManager(WizardFragment.Current.Activity);
                RecycleViewPackages.SetLayoutManager(layoutManager);

                recyclerAdapter = new UnloadAdapter(UnitsScanFragment.ScanMode.Unload, VisitMngr.GetAllPkgs(), WizardFragment.Current.Activity);
                RecycleViewPackages.SetAdapter((AndroidX.RecyclerView.Widget.RecyclerView.Adapter)recyclerAdapter);

                recyclerAdapter.ItemClick += RecyclerAdapter_ItemClick;
            }

            /// <summary>
            /// Shared across instances: it holds the phase whose layout was last instantiated.
            /// </summary>
            public static WizardFragment.UnloadScanningPhase Current { get; set; }

            public static bool Paused { get; set; }

            /// <summary>
            /// Opens package details for the tapped row. It first resolves an ident from the row
            /// text or the event, then looks up the planned package. A new PackageInfoFragment
            /// opens only when none is shown or the current one is stopped.
            /// </summary>
            protected virtual void RecyclerAdapter_ItemClick(object sender, CalvaTo.utils.AdapterClickEventArgs e) {
                try {
                    // This cast throws for event args of any other type. The catch below then logs
                    // and nothing opens.
                    string? ident = ((ProductGroupItemEA)e).Ident;
                    var tuple = recyclerAdapter.GetElementAt(e.Position);
                    string pkgIdent = tuple.Item1;
                    // Text in trailing parentheses is cut off, for example "ABC123(x)" becomes
                    // "ABC123".
                    if (pkgIdent.EndsWith(")")) {
                        pkgIdent = TrimOffDebugData(pkgIdent);
                    }
                    // For idents with this prefix, the event's Ident is used instead of the row
                    // text whenever the event supplies one.
                    if (pkgIdent.StartsWith("LPKY") && ident != null) {
                        pkgIdent = ident;
                    }
                    JsonPlannedPackage planned = RouteScanNeed.Instance.GetPackage(pkgIdent);
                    if (PackageInfoFragment.Current == null || PackageInfoFragment.Current.Stopped) {
                        var pif = new PackageInfoFragment(this, Visit);
                        // A planned package is shown in full. An ident unknown to RouteScanNeed is
                        // shown by its ident alone.
                        if (planned != null) {
                            pif.SetSelectedPackage(planned, UnitsScanFragment.ScanMode.Unload);
                        }
                        else {
                            pif.SetSelectedPackageIdent(pkgIdent, UnitsScanFragment.ScanMode.Unload);
                        }
                        var rf = (RoutesFragment)WizardFragment.Current.FragmentManager.FindFragmentByTag("routesFragment");
                        rf.ShowFragment(pif, "packageInfoFragment");
                    }
                }
                catch (System.Exception ex) {
                    Utils.Log(ex);
                }
            }

            /// <summary>
            /// Keeps everything before the last "(". Callers only pass strings ending in ")", and a
            /// string without "(" would make LastIndexOf return -1 and Substring throw.
            /// </summary>
            private string TrimOffDebugData(string ident) {
                return ident.Substring(0, ident.LastIndexOf("("));
            }

            /// <summary>
            /// The getter builds a new one-entry dictionary on each call: this visit mapped to the
            /// manager's unload packages. The setter uses only the first entry and replaces both.
            /// </summary>
            Dictionary<JsonVisit, List<JsonPlannedPackage>> IScannResultUser.VisitsAndPackages {
                get {
                    var returnValue = new Dictionary<JsonVisit, List<JsonPlannedPackage>>();
                    returnValue.Add(Visit, this.VisitMngr.PUnloadVisitPackages);
                    return returnValue;
                }
                set {
                    // First() throws on an empty dictionary, so callers must pass at least one
                    // entry.
                    var kvp = value.First();
                    Visit = kvp.Key;
                    this.VisitMngr.PUnloadVisitPackages = kvp.Value;
                }
            }

            List<JsonVisit> IScannResultUser.RouteVisits {
                get {
                    // Reads the visits of the route held by the fragment tagged
                    // "selectedRouteFragment", which must be in the fragment manager at that time.
                    return ((SelectedRouteFragment)WizardFragment.Current.FragmentManager.FindFragmentByTag("selectedRouteFragment")).SelectedRoute.Visits;
                }
            }

            JsonVisit IScannResultUser.LoadVisit {
                get {
                    // An unload step has no load visit, so the result manager gets null here and
                    // the drop visit through UnloadVisit.
                    return null;
                }
            }

            JsonVisit IScannResultUser.UnloadVisit {
                get {
                    return Visit;
                }
            }

            /// <summary>
            /// Clears the paused flag, switches to unload mode and creates the scan result handler
            /// for this phase before refreshing. Refresh runs only once the handler exists.
            /// </summary>
            protected virtual void InitScanning() {
                Paused = false;
                ((IScannResultUser)this).ScanMode = UnitsScanFragment.ScanMode.Unload;
                this.mScanResHndlr = new ScannResultManager(this);
                Refresh();
            }

            /// <summary>
            /// Starts one camera scan after the manager confirms that all loads for its visit are
            /// done. The result is passed to the handler, which pauses scanning on an unknown
            /// package and resumes it on success.
            /// </summary>
            public virtual void ButtonScan_Click(object sender, System.EventArgs e) {
                if(!this.VisitMngr.CheckAllLoadsAreDone(this.VisitMngr.PVisit))
                {
                    return;
                }
                try {
                    string fid = "Lue kollilappu";
                    Action<(string, string)> successAct = (pair) => {
                        this.mScanResHndlr.HandleScanResult(
                            pair.Item1, pair.Item2, false, () => { // on fail

                                Utils.ShowUnknownPkgToast(RoutesActivity.Current, pair.Item1);
                                PauseScanningIfRunning();

                            }, () => { // on success

                                ResumeScanningIfNotRunning();
                            });
                    };
                    bool debug = false;
                    // The last argument is true only when this method is reached through
                    // IScannResultUser.ResumeScanning, which passes a null sender.
                    ScanningManager.StartScan(fid, successAct, debug, null, null, sender == null);
                }
                catch (Java.Lang.Exception ex) {
                    Utils.AppLogger.Log(CalvaTo.NLog.Level.ERROR, "UnitScanFragment - StartScanning(): Exception: " + ex, Array.Empty<object>());
                }
            }
            /// <summary>
            /// Finds the pickup visits paired with this drop visit through the route's VisitPairs.
            /// It fails if any of them is neither Visited nor departed, listing their place names
            /// in an error dialog.
            /// </summary>
            private bool CheckAllLoadsAreDone()
            {
                var selectedRouteFrag = (SelectedRouteFragment)WizardFragment.Current.FragmentManager.FindFragmentByTag("selectedRouteFragment");
                // Example: pairs lead to pickup visits A (Visited) and B (not Visited, Departed
                // null). Only B remains, so the dialog names B's place and the method returns
                // false. Pair ids with no matching visit are skipped.
                var unpickedPkgs = selectedRouteFrag.SelectedRoute.VisitPairs
                    .Where(vp => vp.dropVisitId == Visit.VisitId)
                    .Select(vp => vp.pickVisitId).ToList()
                    .Select(id => selectedRouteFrag.SelectedRoute.Visits.FirstOrDefault(v => v.VisitId == id))
                    .Where(v => v != null).Where(lv => !lv.Visited && lv.Departed == null);

                if (unpickedPkgs.Count() > 0)
                {
                    string names = string.Join(", ",
                        unpickedPkgs.Select(uv => uv.PlaceName).ToList());
                    var dialog = new YesNoDialog("Virhe",
                        $"Suorita lastauspaikka valmiiksi ennen purkutehtävää ({names})",
                    (senderAlert, args) => { }, (Activity)WizardFragment.Current.Activity);
                    dialog.Show();
                    return false;
                }
                return true;
            }
            private void PauseScanningIfRunning() {
                // The static flag is set before the fragment check, so it records the pause even
                // when no scanner fragment exists.
                Paused = true;
                MLKitScannFragment frag = MLKitScannFragment.Current;
                if (frag == null) {
                    return;
                }
                var s = (ScanningManager.IScannFragmentUIControl)frag;
                if (s.Running) {
                    s.PauseScanning();
                }

            }
            public void ResumeScanningIfNotRunning() {
                // The flag is cleared first, as in PauseScanningIfRunning. The scanner is told to
                // continue only if it is currently stopped.
                Paused = false;
                MLKitScannFragment frag = MLKitScannFragment.Current;
                if (frag == null) {
                    return;
                }
                var s = (ScanningManager.IScannFragmentUIControl)frag;
                if (!s.Running) {
                    s.ContinueScanning();
                }
            }

            void IScannResultUser.EndScanning() {
            }

            void IScannResultUser.BarCodeScanned(string barCode) {
            }

            void IScannResultUser.MarkMobileVisionScanningAsFinishedFromCurrentThread() {
            }

            /// <summary>
            /// Resuming goes through the scan button handler with a null sender, so the
            /// all-loads-done check runs again before a new scan starts.
            /// </summary>
            void IScannResultUser.ResumeScanning(bool? justVerify) {
                ButtonScan_Click(null, null);
            }

            Activity IScannResultUser.GetActivity() {
                return WizardFragment.Current.Activity;
            }
        }
    }
}
