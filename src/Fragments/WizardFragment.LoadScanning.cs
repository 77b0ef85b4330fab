/*
 * Drives the load-scanning and load-summary pages of a wizard, using the shared VisitMngr state
 * for the current load visit (PVisit) and its drop visits with their package lists
 * (PLoadVisitsAndPackages). LoadScanningPhase inflates a list of drop visits and opens a unit-scan
 * fragment for the tapped row. It accepts unplanned barcodes by adding them to the visit pair, the
 * drop visit, the scan list and the database, and keeps a totals line current through Refresh.
 * LoadSummaryPhase reloads the load visit when selected, writes the rebuilt dictionary back into
 * VisitMngr and summarizes counts. Its Ready button hands off to LoadEndManager or to an exception
 * confirmation dialog.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.ViewPager.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.NLog;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using CalvaTo.Managers;
using CalvaTo.utils;
using CalvaTo;

namespace CalvaTo.Fragments
{
    public partial class WizardFragment : FragmentLogger, ViewPager.IOnPageChangeListener
    {

        public partial class LoadScanningPhase : Phase, IScannResultUser
        {
            /// <summary>
            /// Adds a scanned barcode that is not in the plan. The drop visit is the first key of
            /// PLoadVisitsAndPackages in dictionary enumeration order. A barcode already in that
            /// visit's Packages returns at once, so a repeated scan adds nothing anywhere.
            /// </summary>
            public void AddUnplannedPackage(string barcode)
            {
                var dropVisit = this.VisitMngr.PLoadVisitsAndPackages.FirstOrDefault().Key;

                if (dropVisit.Packages.FirstOrDefault(p => p.PackageIdentity == barcode) != null)
                {
                    return;
                }

                // The new package is flagged both unplanned and scanned, and its LoadVisitId is
                // tied to the current load visit so later lookups can join it back to this load.
                JsonPlannedPackage unplanned = new JsonPlannedPackage();
                unplanned.PackageIdentity = barcode;
                unplanned.Unplanned = true;

                JsonVisitPair jvp = null;
                unplanned.Scanned = true; // EnablePackageAfterSuccesfulScann velvoittaa laittamaan Scanned = true
                unplanned.CargoName = WizardFragment.Current.Activity.Resources.GetString(Resource.String.unplan_load_package);
                unplanned.Task = "pick";
                unplanned.LoadVisitId = this.VisitMngr.PVisit.VisitId;

                // Selects the visit pair whose drop id is the chosen drop visit and whose pick id
                // is the current load visit. Its unplPkgs list is created on first use, so only
                // pairs that receive an unplanned package ever get a list.
                jvp = this.VisitMngr.PSelectedRoute.VisitPairs.Where(vp => vp.dropVisitId == dropVisit.VisitId && vp.pickVisitId == this.VisitMngr.PVisit.VisitId).FirstOrDefault();
                if (jvp.unplPkgs == null)
                {
                    jvp.unplPkgs = new List<JsonPlannedPackage>();
                }
                jvp.unplPkgs.Add(unplanned);

                IDatabaseManager db = DatabaseManager.GetDatabaseManager();
                // The in-memory scan-need bookkeeping runs on the calling thread before returning.
                // The database save is only posted to the database manager's handler and runs
                // later, so callers must not assume the row is stored when this method returns.
                RouteScanNeed.Instance.MarkAndAddUnplannedScanned(unplanned, jvp, UnitsScanFragment.ScanMode.Load);
                db.Handler.Post(() =>
                {
                    db.SaveNewUnplannedPackageOnVisitPair(unplanned, jvp); // Pakata ei ehditä lisätä visit datan kautta
                });

                // Adding to dropVisit.Packages is what the duplicate check at the top searches, so
                // it also guards against a second insert of the same barcode.
                dropVisit.Packages.Add(unplanned);  // Otetaan suunnittelematon paketti käyttöön

                // Under the SilentlyAdd scheme, barcodes starting with "LPKY" are also copied once
                // into the load visit's own package list. Refresh counts them there as
                // suunnitteleamton.
                if (GetUnplannedLoadScheme() == IScannResultUser.UnplannedLoadPkgScheme.SilentlyAdd)
                {
                    if (unplanned.PackageIdentity.StartsWith("LPKY") && this.VisitMngr.PVisit.Packages.FirstOrDefault(p => p.PackageIdentity == unplanned.PackageIdentity) == null)
                    {
                        this.VisitMngr.PVisit.Packages.Add(unplanned);
                    }
                }

                // Looks up the scan-list entry by drop visit id rather than by key reference. It
                // uses the same dictionary as PLoadVisitsAndPackages, because VisitsAndPackages
                // forwards to VisitMngr.
                var visitPackages = VisitsAndPackages.FirstOrDefault(pair => pair.Key.VisitId == jvp.dropVisitId);
                visitPackages.Value.Add(unplanned); // Paketti lisätään skannauslistaan.

                // Redraws the totals so the new package shows up in the scanned-unplanned figures.
                Refresh();
            }

            /// <summary>
            /// Set once in LoadCargoInit; null before the scanning page has been inflated.
            /// </summary>
            internal LoadRecyclerAdapter MAdapter { get; private set; }

            /// <summary>
            /// Returns the phase's own visits list instance, not a copy. Its order is the order
            /// that Adapter_ItemClick relies on when it maps a row position to a visit.
            /// </summary>
            public List<JsonVisit> GetUnlodVisits()
            {
                return visits;
            }

            public LinearLayout BottomControls { get; set; }
            /// <summary>
            /// Builds the scanning page inside LL: a vertical RecyclerView of drop visits with
            /// dividers, the scan button, the totals text and the bottom controls. Refresh shows
            /// nothing until tvScannTotals has been assigned here.
            /// </summary>
            private void LoadCargoInit(LayoutInflater inflater)
            {
                LoadCargoView = inflater.Inflate(Resource.Layout.scanning_delivered_cargo, null);
                LL.AddView(LoadCargoView);

                var wizAct = WizardFragment.Current.Activity;

                recyclerViewStops = LoadCargoView.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.recyclerViewStops); 
                recyclerViewStops.AddItemDecoration(new AndroidX.RecyclerView.Widget.DividerItemDecoration(WizardFragment.Current.Activity,
                    (int)Android.Widget.Orientation.Vertical));

                layoutManager = new AndroidX.RecyclerView.Widget.LinearLayoutManager(WizardFragment.Current.Context);
                MAdapter = new LoadRecyclerAdapter(wizAct, this.VisitMngr.PVisit, visits, VisitsAndPackages);

                recyclerViewStops.SetLayoutManager(layoutManager);
                // ItemPressed is subscribed before Adapter_ItemClick, so on each tap the adapter's
                // own handler runs first and then the scan fragment is opened.
                MAdapter.ItemClick += MAdapter.ItemPressed;
                MAdapter.ItemClick += Adapter_ItemClick;
                recyclerViewStops.SetAdapter(MAdapter);

                buttonScanning = LoadCargoView.FindViewById<Button>(Resource.Id.buttonScanning);
                tvScannTotals = LoadCargoView.FindViewById<TextView>(Resource.Id.tvScannTotals);
                BottomControls = LoadCargoView.FindViewById<LinearLayout>(Resource.Id.llBottomControls);

                // InitScanning sets ScanMode to Load and creates the ScannResultManager before the
                // scan button gets its click handler, so a click never finds the handler unset.
                InitScanning();
                buttonScanning.Click += (s, e) => ScanningBtn_Click(s, e);
                buttonScanning.Visibility = ViewStates.Visible; // Toistaseksi näkyvillä varmuuden vuoksi
                BottomControls.Visibility = ViewStates.Visible;
                // In browsing mode the button stays visible but cannot be pressed.
                if (SelectedRouteFragment.BrowsingMode == true)
                {
                    buttonScanning.Enabled = false; // Buttons != null ennen defaultBtnClicked kutnusta
                }

                // Runs last, after tvScannTotals is assigned; called earlier, Refresh would return
                // without drawing.
                Refresh();
            }

            /// <summary>
            /// e.Position indexes straight into visits, so adapter rows must be in the same order
            /// as that list. The tapped visit's package list from VisitsAndPackages is handed to a
            /// new UnitsScanFragment in Load mode, along with the load visit and the selected
            /// route.
            /// </summary>
            private void Adapter_ItemClick(object sender, AdapterClickEventArgs e)
            {
                var visit = visits[e.Position];
                var pkgs = VisitsAndPackages[visit];
                var unitsScanFragment = new UnitsScanFragment(false);
                unitsScanFragment.SetPackages(pkgs, visit, this.VisitMngr.PVisit, UnitsScanFragment.ScanMode.Load, 0, this.VisitMngr.PSelectedRoute);
                WizardFragment.Current.RoutesFragment.ShowFragment(unitsScanFragment, "unitsScanFragment");
                return;
            }

            /// <summary>
            /// Writes every package identity from all entries of VisitsAndPackages to debug output
            /// as one line, joined by encoded CR LF separators. Nothing in the wizard state is
            /// changed.
            /// </summary>
            void PrintBarcodesForDebug() // Call this method on the main thread
            {
                // Flatten the nested collection into a single collection of strings
                var allPackageIdentities = VisitsAndPackages
                    .SelectMany(kvp => kvp.Value.Select(v => v.PackageIdentity));

                // COPY PASTE BARCODES:               
                System.Diagnostics.Debug.WriteLine($"https://free-barcode.com/BarcodeOnline/BulkBarcodeGeneratorMobile.asp?bc1={string.Join("%0D%0A", allPackageIdentities)}%0D%0A&bc2=8&bc3=3.5&bc4=1.2&bc9=1&bc5=11&bc6=11&bc7=Arial&bc8=15");
                return;
            }

            /// <summary>
            /// Rebuilds the totals line. Each count walks visits and finds that visit's entry in
            /// VisitsAndPackages by VisitId, so only visits in the list are counted, even if the
            /// dictionary holds more.
            /// </summary>
            public void Refresh()
            {                               
                if (tvScannTotals == null)
                {
                    return;
                }

                // total counts planned packages that have both a cargo name and an identity.
                // scanned is the part of those marked Scanned. scannedUnplanned drops the
                // cargo-name condition and counts scanned unplanned packages.
                int total = visits.Select(v => VisitsAndPackages
                                                    .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
                                                    .Where(pp => pp.CargoName != null && pp.PackageIdentity != null && pp.Unplanned == false).Count()
                                         ).Sum();


                int scanned = visits.Select(v => VisitsAndPackages
                                                    .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
                                                    .Where(pp => pp.CargoName != null && pp.PackageIdentity != null && pp.Scanned == true && pp.Unplanned == false).Count()
                                           ).Sum();

                int scannedUnplanned = visits.Select(v => VisitsAndPackages
                                                    .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
                                                    .Where(pp => pp.PackageIdentity != null && pp.Scanned == true && pp.Unplanned == true).Count()
                                           ).Sum();

                // Counts distinct planned identities starting with "LPKY", so an identity shared
                // by several rows or visits counts once. For example, identities LPKY1, LPKY1 and
                // LPKY2 give 2. uniqueScannedTotal applies the same rule to scanned packages only.
                int uniqueUnitsTotal = visits
                            .SelectMany(v => VisitsAndPackages
                                                .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
                                                .Where(pp => pp.PackageIdentity != null && 
                                                                pp.PackageIdentity.StartsWith("LPKY") &&
                                                                pp.Unplanned == false))
                            .Select(pp => pp.PackageIdentity)
                            .Distinct()
                            .Count();

                int uniqueScannedTotal = visits
                            .SelectMany(v => VisitsAndPackages
                                                .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
                                                .Where(pp => pp.PackageIdentity != null && 
                                                                pp.PackageIdentity.StartsWith("LPKY") &&
                                                                pp.Unplanned == false && pp.Scanned == true))
                            .Select(pp => pp.PackageIdentity)
                            .Distinct()
                            .Count();

                // Reads the load visit's own package list rather than the drop visits'. Under
                // SilentlyAdd, AddUnplannedPackage puts unplanned "LPKY" packages there.
                int suunnitteleamton = VisitMngr.PVisit.Packages.Where(p => p.Scanned == true && p.Unplanned == true && p.PackageIdentity.StartsWith("LPKY")).Count();

                // The unplanned count appears in parentheses only under SilentlyAdd and only when
                // it is above zero. For example, 3 of 5 scanned with 2 unplanned gives "3/5 (2)".
                var additionalInfo = GetUnplannedLoadScheme() == IScannResultUser.UnplannedLoadPkgScheme.SilentlyAdd && scannedUnplanned > 0
                                                ? $" ({scannedUnplanned})"
                                                : "";

                // Four layouts. The KY part is added only when there are planned "LPKY" units, and
                // the unplanned-unit line only when suunnitteleamton is non-zero. For example,
                // "3/5 (2)  KY: 1/2" on one line, or a second line ending "1/0". The second-line
                // variants also put a space after the total.
                if (suunnitteleamton == 0)
                {
                    if (uniqueUnitsTotal == 0)
                    {
                        tvScannTotals.Text = $"{scanned}/{total}" + additionalInfo;
                    } else
                    {
                        tvScannTotals.Text = $"{scanned}/{total}" + additionalInfo + $"  KY: {uniqueScannedTotal}/{uniqueUnitsTotal}";
                    }

                }
                else
                {
                    if (uniqueUnitsTotal == 0)
                    {
                        tvScannTotals.Text = $"{scanned}/{total} "
                                               + additionalInfo + "\n"
                                               + $"Suunnittelematon kuljetusyksikköluenta {suunnitteleamton}/0";
                    } else
                    {
                        tvScannTotals.Text = $"{scanned}/{total} "
                                               + additionalInfo + $"  KY: {uniqueScannedTotal}/{uniqueUnitsTotal}\n"
                                               + $"Suunnittelematon kuljetusyksikköluenta {suunnitteleamton}/0";
                    }
                    
                }
            }

            /// <summary>
            /// Null until InitScanning has run from LoadCargoInit.
            /// </summary>
            public ScannResultManager MScanResHndlr
            {
                get
                {
                    return mScanResHndlr;
                }
            }

            public UnitsScanFragment.ScanMode ScanMode { get => _scanMode; set => _scanMode = value; }
            public VisitMngr VisitMngr { get; }
            public JsonRoute PSelectedRoute { get => this.VisitMngr.PSelectedRoute; }
            /// <summary>
            /// LoadPhase.LoadVisit ja VisitMngr.pVisit ovat sama asia
            /// </summary>
            public Dictionary<JsonVisit, List<JsonPlannedPackage>> VisitsAndPackages
            {
                // Reads and writes go straight to VisitMngr, so this phase keeps no copy of its
                // own. LoadSummaryPhase.OnSelected replaces the same dictionary, and this phase
                // sees the new one afterwards.
                get { return this.VisitMngr.PLoadVisitsAndPackages;  }
                set { this.VisitMngr.PLoadVisitsAndPackages = value; }
            }
            public List<JsonVisit> RouteVisits { get; set; }
            /// <summary>
            /// LoadPhase.LoadVisit ja VisitMngr.pVisit ovat sama asia
            /// </summary>
            public JsonVisit LoadVisit { get { return this.VisitMngr.PVisit; } set { this.VisitMngr.PVisit = value; } }
            public JsonVisit UnloadVisit { get; set; }

            #region Scanning
            /// <summary>
            /// Fixes the scan mode to Load and binds a fresh result manager to this phase. Calling
            /// it again replaces the earlier manager.
            /// </summary>
            private void InitScanning()
            {
                ScanMode = UnitsScanFragment.ScanMode.Load;
                this.mScanResHndlr = new ScannResultManager(this);
            }

            public void EndScanning()
            {
            }

            public void BarCodeScanned(string barCode)
            {
            }

            public void MarkMobileVisionScanningAsFinishedFromCurrentThread()
            {
            }

            /// <summary>
            /// Implementation of interface
            /// </summary>
            public void ResumeScanning(bool? justResume = null)
            {
                // May be called from a non-UI thread, so the button handler is posted to the
                // routes activity's UI thread. justResume is passed through unchanged; it defaults
                // to null.
                RoutesActivity.CurrentRoutesAct.RunOnUiThread(() =>
                {
                    ScanningBtn_Click(null, null, justResume);
                });
            }

            #region IScannResultUser Members
            /// <summary>
            /// The activity comes from the wizard's current instance rather than from a stored
            /// reference.
            /// </summary>
            public Android.App.Activity GetActivity()
            {
                return WizardFragment.Current.Activity;
            }

            public void ScannAgainActions()
            {
            }

            public void InformUnknownPackageActions(string barcode)
            {
            }

            public void OnRouteDifferentPlaceActions()
            {
            }

            public void OnRouteOnPlaceActions(string barcode)
            {
            }
                      


            #endregion

            #endregion Scanning
        }
                

        /// <summary>
        /// Kuorman purkaus vaihe
        /// </summary>
        internal partial class LoadSummaryPhase : Phase
        {
            /// <summary>
            /// The view references below are filled in by OnInstantiateItem and stay null until the
            /// page is first inflated.
            /// </summary>
            public View SummaryLayout { get; private set; }
            public TextView TextViewSummary { get; set; }
            public Button BtnYes { get; private set; }
            public Button BtnNo { get; private set; }
            public Button BtnReady { get; private set; }
            public VisitMngr VisitMngr { get; }
            /// <summary>
            /// LoadPhase.LoadVisit ja VisitMngr.pVisit ovat sama asia
            /// </summary>
            public JsonVisit loadVisit { get; private set; }
            public JsonRoute selectedRoute { get; }
            public List<JsonVisit> visits { get; }
            /// <summary>
            /// LoadPhase.VisitsAndPackages ja VisitMngr.pVisitsAndPackages ovat sama asia 
            /// (Johtuu nimiavaruuksista) LoadPhase.VisitsAndPackages = SelectedRouteFragment.Current.GetLoadVisitPairsAndPackages(LoadVisit);
            /// Alla tarkemmin, vaikea myös tuottaa aina tarkoilleen hakemalla edellinen vaihe wizardin muuttujista
            /// </summary>
            public Dictionary<JsonVisit, List<JsonPlannedPackage>> visitsAndPackages { get; private set; }
            /// <summary>
            /// Chooses between the success summary and the exception summary in OnSelected, and
            /// between LoadEndManager and the exception confirmation in BtnReady_Click.
            /// </summary>
            public bool SuccesfulPick { get; }
            /// <summary>
            /// The drop visits are taken from the presentation's LoadToDropMapping entry whose key
            /// has the same VisitId as pVisit. If no key matches, FirstOrDefault gives a default
            /// pair and visits is null.
            /// </summary>
            public LoadSummaryPhase(VisitMngr visitMngr, string name, Context context, JsonVisit pVisit, 
                                        JsonRoute pSelectedRoute, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages,
                                        IRouteUIPresentation pPresentation,
                                        bool succesfulPick = true, bool addNxtPrev = false)
                   : base(name, context, addNxtPrev)
            {
                selectedRoute = pSelectedRoute;
                visits = pPresentation.LoadToDropMapping.FirstOrDefault(pair => pair.Key.VisitId == pVisit.VisitId).Value;
                visitsAndPackages = pVisitsAndPackages;                
                SuccesfulPick = succesfulPick;
                this.VisitMngr = visitMngr;
                loadVisit = pVisit;
            }

            /// <summary>
            /// Detaches the summary layout from LL and then LL from the pager, undoing what
            /// OnInstantiateItem added.
            /// </summary>
            public override void DestroyItem(ViewGroup container, Java.Lang.Object view)
            {
                LL.RemoveView(SummaryLayout);
                ((ViewPager)container).RemoveView(LL);
            }

            /// <summary>
            /// If the ready button is already inside LL, the layout is already there and nothing is
            /// inflated again. This keeps repeated instantiation from stacking a second summary.
            /// </summary>
            public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
            {
                if (LL.FindViewById(Resource.Id.buttonSummaryReady) != null)
                {
                    return;
                }

                SummaryLayout = inflater.Inflate(Resource.Layout.driver_visit_summary, null);
                LL.AddView(SummaryLayout);

                BtnYes = SummaryLayout.FindViewById<Button>(Resource.Id.btnJahanLatausSujui);
                BtnNo = SummaryLayout.FindViewById<Button>(Resource.Id.btnJahanLatausMenee);
                BtnReady = SummaryLayout.FindViewById<Button>(Resource.Id.buttonSummaryReady);
                TextViewSummary = SummaryLayout.FindViewById<TextView>(Resource.Id.textViewSummary);

                                
                // Hides the generic next button, if present, because this page finishes through
                // its own Ready button. Invisible keeps its space in the layout.
                var view = LL.FindViewWithTag("NextButtonTag");
                if (view != null)
                {
                    view.Visibility = ViewStates.Invisible;
                }
                
                // Yes and No work as a pair: each click first grays both and then highlights the
                // pressed one. Only Yes goes on to start the signature activity.
                ButtonsToGray();
                
                BtnYes.Click += (s, e) =>
                {
                    ButtonsToGray();
                    (s as Button).SetBackgroundColor(Android.Graphics.Color.LightGreen);

                    RunSignatureActivity();
                };
                
                BtnNo.Click += (s, e) =>
                {
                    ButtonsToGray();
                    (s as Button).SetBackgroundColor(Android.Graphics.Color.LightGreen);
                };
               
                BtnReady.Click += BtnReady_Click;

                // In browsing mode Ready is disabled here; BtnReady_Click also checks the mode and
                // only goes back.
                if( SelectedRouteFragment.BrowsingMode == true)
                {
                    BtnReady.Enabled = false;
                }                
            }

            /// <summary>
            /// Runs when the page is selected. It reloads the load visit from the database,
            /// rebuilds the drop-visit dictionary from it and stores it in VisitMngr. The scanning
            /// phase reads through VisitMngr, so both pages then work on the same dictionary. The
            /// summary text is written only after the magazine units have been awaited.
            /// </summary>
            public async override void OnSelected()
            {
                base.OnSelected();

                // Haetaan loadVisit uudestaan coodn n. 29.6.2021 siivoamisen jälkeen

                loadVisit = DatabaseManager.GetDatabaseManager().GetLatestVisitData(loadVisit);
                this.visitsAndPackages = SelectedRouteFragment.Current.GetLoadVisitPairsAndPackages(loadVisit);

                
                this.VisitMngr.PLoadVisitsAndPackages = this.visitsAndPackages;                

                var magazineUnits = await this.VisitMngr.GetMagazineUnits();          

                // The five counts come from VisitMngr's current state, so they reflect the
                // dictionary assigned just above.
                var (scannableItemsInLoadVisit, scannedItemsInLoadVisit, successfulLoadedUnitsToDropBase, successfulLoadedUnitsInSiplisThisTime, unplannedScannings) = this.VisitMngr.GetLoadScannsCount();

                if (SuccesfulPick)
                {
                    var exceptionsCount = this.VisitMngr.GetExceptionsCount();

                    // Counts scans still needed for this load visit in Load mode; zero selects the
                    // all-handled line.
                    var unscanned = RouteScanNeed.Instance.GetStillNeededScans(loadVisit, UnitsScanFragment.ScanMode.Load).Count;
                    var unscannedCargotypes = unscanned == 0 ? "Kaikki kollit käsitelty\n" : $"{unscanned} kollia käsittelemättä\n";
                    // The unplanned count is added in parentheses only when it is non-zero. For
                    // example, 4 of 6 scans with 2 unplanned gives "4/6(2)".
                    var unplannedScannedSuffix = unplannedScannings == 0 ? $"Skannauksia: {scannedItemsInLoadVisit}/{scannableItemsInLoadVisit} \n\n" : $"Skannauksia: {scannedItemsInLoadVisit}/{scannableItemsInLoadVisit}({unplannedScannings}) \n\n";

                    TextViewSummary.Text = unplannedScannedSuffix + 
                                            $"Kuljetusyksiköt: {successfulLoadedUnitsToDropBase} \n\n" +
                                            $"Tuntemattomat kuljetusyksiköt: {successfulLoadedUnitsInSiplisThisTime} \n\n" +
                                            $"Poikkeamat: {exceptionsCount}\n\n" +
                                            unscannedCargotypes;
                }
                else
                {
                    // A null description means no exception text exists for this visit. The
                    // manager is then told the visit has an exception, and the user is asked to
                    // enter one on the previous page.
                    var (exceptionDescToUser, exceptionForVisitAll, exceptionForSubTask) = this.VisitMngr.GetVisitExceptionDesc(ExceptionContext.FOR_ROUTE_VISIT | ExceptionContext.FOR_PICK);
                    if (exceptionDescToUser != null)
                    {
                        TextViewSummary.Text = $"{exceptionDescToUser} \n" 
                                                + $"Kollien lukumäärä: {scannableItemsInLoadVisit}\n";

                    }
                    else
                    {
                        this.VisitMngr.VisitHasVisitException();
                        TextViewSummary.Text = "Syötä poikkeama käynnille edellisellä näkymällä \n\n"
                                                + $"Kollien lukumäärä: {scannableItemsInLoadVisit}\n";
                    }
                }

                // Each magazine unit is listed as its two tuple values on an indented line, after
                // whichever summary was written above.
                if (magazineUnits.Count > 0)
                {
                    TextViewSummary.Text += "\nSyötetyt alustat\n"
                                            + string.Join("\n", magazineUnits.Select(mu => $"   {mu.Item1} {mu.Item2}"))
                                            + "\n\n\n\n\n";
                }                
            }

            /// <summary>
            /// In browsing mode Ready only navigates back, so nothing is finalized.
            /// </summary>
            private void BtnReady_Click(object sender, EventArgs e)
            {                
                if (SelectedRouteFragment.BrowsingMode == true)
                {
                    WizardFragment.Current.Activity.OnBackPressed();
                    return;
                }                                

                if (SuccesfulPick)
                {
                    // LoadEndManager receives three callbacks and chooses which one runs. The
                    // first moves the pager to page 1. The second completes the load through
                    // DoLoadDoneAction. The third moves to page 2.
                    LoadEndManager.HandleLoadEnd(loadVisit, WizardFragment.Current.Activity, () => {
                                                                            WizardFragment.Current.Viewpager.SetCurrentItem(1, true);
                                                                        },
                                                    () => {
                                                        DoLoadDoneAction();
                                                    },
                                                    () =>
                                                    {
                                                        // Show on load exception form
                                                        WizardFragment.Current.Viewpager.SetCurrentItem(2, true);
                                                    });
                }
                else
                {
                    // Onko poikkeamaraportti, onko alustojen kirjaus tehty.
                    // Jos kaikki on kohdallaan, varmistetaan asia vielä käyttäjältä
                    (bool allToReport, string message) = this.VisitMngr.CheckVisitExceptionCorrect();
                    // The confirmation dialog appears only when the exception report is complete.
                    // On yes, PrepareLoadFailure runs first, and loadVisit and visitsAndPackages
                    // are re-read from VisitMngr so that DoLoadDoneAction works with the manager's
                    // updated state.
                    if (allToReport)
                    {
                        var question = QuestionFragment.From("", "Haluatko varmasti kuitata purun poikkeamalla?",
                                    ("Kyllä", () =>
                                    {
                                        this.VisitMngr.PrepareLoadFailure();
                                        loadVisit = this.VisitMngr.PVisit;
                                        visitsAndPackages = this.VisitMngr.PLoadVisitsAndPackages;                                        
                                        DoLoadDoneAction();
                                    }),
                                    ("Ei", () =>
                                    {
                                        return; // Do nothing, close the question fragment
                                    })
                                    );

                        // The dialog is shown through the routes activity's support fragment
                        // manager under the tag "questionFragment".
                        var transaction = RoutesActivity.CurrentRoutesAct.SupportFragmentManager.BeginTransaction();
                        question.Show(transaction, "questionFragment");
                    } else
                    {
                        // When the report is incomplete, the summary text is replaced by the
                        // manager's message and a prompt to finish the exception on the previous
                        // page.
                        TextViewSummary.Text = message + "\n\n Viimeistele poikkeus käynnille edellisellä näkymällä";                        
                    }

                }
            }
        }
    }
}
