/*
 * Shows the loading step at a route stop: a list of drop visits whose planned packages are loaded
 * here, a running scan count, and buttons to scan barcodes and to finish loading. A caller hands
 * in the load visit, route, presentation and package map through SetVisitsAndPackages before the
 * view is built, because OnCreateView builds its adapter from them. The load visit and package map
 * are static, so every instance shares them. Barcodes go from ScanningManager into a
 * ScannResultManager made for this fragment. Finishing either closes the visit at once and queues
 * it for sending, or leaves that step to the selected route fragment when the stop also unloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using CalvaTo.Fragments;
using Symbol.XamarinEMDK.Barcode;
using static Android.Content.Context; 
using static CalvaTo.NLog.Level;
using static CalvaTo.Utils;
using CalvaTo.Managers;
using static CalvaTo.SelectedRouteFragment;
using Exception = System.Exception;
using Xamarin.Google.MLKit.Vision.Barcode.Common;
using CalvaTo.MLKit;
using CalvaTo.utils;
using Java.Lang;
using static CalvaTo.RoutesFragment;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json.Linq;

namespace CalvaTo
{
	/// <summary>
	/// Implements IScannResultUser so that the scan result manager created in InitScanning can call
	/// back into this fragment.
	/// </summary>
	public class LoadCargoFragment : SelectedEntityFragment, IScannResultUser
	{
		RecyclerView recyclerViewStops;
		RecyclerView.LayoutManager layoutManager;
		internal LoadRecyclerAdapter MAdapter { get; private set; }
		Button buttonLoadDone;
		Button buttonScanning;
		TextView tvScannTotals;
		JsonRoute selectedRoute;
		List<JsonVisit> visits;
		IRoutesManager routesMg;
		/// <summary>
		/// Static, so the value set through SetVisitsAndPackages or LoadVisit is seen by any later
		/// instance, including one the platform recreates.
		/// </summary>
		static JsonVisit loadVisit;
		/// <summary>
		/// Each drop visit is mapped to its planned packages; this is also static and shared.
		/// </summary>
		static Dictionary<JsonVisit, List<JsonPlannedPackage>> visitsAndPackages;
		public List<JsonVisit> GetUnloadVisits() { return visits; }
		FragmentManager fragMg;

		static bool unloadLoadMode;
		public static LoadCargoFragment Current;
		
		/// <summary>
		/// Only this constructor updates Current and the static mode flag. The parameterless
		/// constructor leaves both as they were.
		/// </summary>
		public LoadCargoFragment(bool ulMode = false)
		{
			Current = this;
			unloadLoadMode = ulMode;
		}

		/// <summary>
		/// Android uses the parameterless constructor when it recreates a fragment, so a recreated
		/// instance relies on the static fields still being filled.
		/// </summary>
		public LoadCargoFragment()
		{
		}

		/// <summary>
		/// The setter passes the map through DuplicateCleaner before storing it, so reads return
		/// the cleaned map and not the exact object assigned.
		/// </summary>
		public Dictionary<JsonVisit, List<JsonPlannedPackage>> VisitsAndPackages { 
			get { return LoadCargoFragment.visitsAndPackages; }
			set {
				value = DuplicateCleaner.CleanDuplicates(value);
				LoadCargoFragment.visitsAndPackages = value;
			}
		}
        public JsonVisit LoadVisit
        {
            get { return loadVisit; }
            set { loadVisit = value; }
        }

		public IMenuItem MsgsMenuItem { get; private set; }

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// Kept in a field so that the lambdas in DoLoadDoneAction can pop the back stack later
			// without reading the property again.
			fragMg = FragmentManager;
			routesMg = RoutesManager.GetRoutesManager();
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View rootView = inflater.Inflate(Resource.Layout.loadcargolayout, container, false);

			recyclerViewStops = (RecyclerView)rootView.FindViewById(Resource.Id.recyclerViewStops);
			recyclerViewStops.AddItemDecoration(new DividerItemDecoration(Activity, DividerItemDecoration.Vertical));
			layoutManager = new LinearLayoutManager(Activity);

			// The adapter gets the current load visit, the visits and the package map.
			// SetVisitsAndPackages must have filled these before this point.
			MAdapter = new LoadRecyclerAdapter(Activity, loadVisit, visits, visitsAndPackages);
			recyclerViewStops.SetLayoutManager(layoutManager);
			// Both handlers run on a click: the adapter's own ItemPressed first, then
			// Adapter_ItemClick, in the order they are attached.
			MAdapter.ItemClick += MAdapter.ItemPressed;
			MAdapter.ItemClick += Adapter_ItemClick;
			recyclerViewStops.SetAdapter(MAdapter);

			buttonLoadDone = rootView.FindViewById<Button>(Resource.Id.buttonLoadDone);
			buttonScanning = rootView.FindViewById<Button>(Resource.Id.buttonReScanning);
			tvScannTotals = rootView.FindViewById<TextView>(Resource.Id.tvScannSum);

			InitScanning();

            buttonLoadDone.Click += ButtonLoadDone_Click;
			buttonScanning.Click += (s, e) => ButtonScanning_Click(s, e);

            // In browsing mode the done button only navigates back (see ButtonLoadDone_Click) and
            // scanning is turned off.
            if (SelectedRouteFragment.BrowsingMode)
            {
                buttonLoadDone.Text = Activity.GetString(Resource.String.return_menu_item_text);
                buttonScanning.Enabled = false;
            }

            // Fills the totals text as soon as the view exists.
            Refresh();

            return rootView;
		}

		public override void OnStart()
		{
			base.OnStart();
		}

		public override void OnStop()
		{
			base.OnStop();
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			base.OnCreateOptionsMenu(menu, inflater);
		}

		private void Adapter_ItemClick(object sender, AdapterClickEventArgs e)
		{
			// Uses the adapter position as an index into visits, which assumes the adapter lists
			// the visits in the same order.
			JsonVisit clickedVisit = visits[e.Position];

			// Matches by VisitId, not by object reference, so an equal visit held under another
			// instance is still found. If there is no match, packages is null.
			List<JsonPlannedPackage> packages = visitsAndPackages.FirstOrDefault(vp => vp.Key.VisitId == clickedVisit.VisitId).Value;

            Fragment frag = new UnitsScanFragment();
            ((UnitsScanFragment)frag).SetPackages(packages, clickedVisit, loadVisit, UnitsScanFragment.ScanMode.Load, 0, selectedRoute);
            RoutesFragment rf = (RoutesFragment)FragmentManager.FindFragmentByTag("routesFragment");
            rf.ShowFragment(frag, "unitsScanFragment");
        }

		public override void OnResume()
		{
			base.OnResume();
			
			Console.WriteLine("LoadCargoFragment - OnResume()");
			
			((RoutesActivity)Activity).SupportActionBar.Title = loadVisit.PlaceName;

			// If the visit was already finished while this fragment was away, it closes itself
			// right after resuming.
			DismissFrgActions();
		}

        public void SetVisitsAndPackages(JsonVisit pVisit, JsonRoute pSelectedRoute, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages, IRouteUIPresentation pPresentation)
		{
			Log(TRACE, "SetVisitsAndPackages");
			selectedRoute = pSelectedRoute;
			loadVisit = pVisit;
			// The drop visits are those that LoadToDropMapping lists under the load visit, again
			// matched by VisitId. If there is no entry, visits is null.
			visits = pPresentation.LoadToDropMapping.FirstOrDefault(pair => pair.Key.VisitId == pVisit.VisitId).Value;
			// Duplicates are cleaned here as well, because the static field is assigned directly
			// and not through the VisitsAndPackages setter.
			pVisitsAndPackages = DuplicateCleaner.CleanDuplicates(pVisitsAndPackages);
            visitsAndPackages = pVisitsAndPackages;

            PrintBarcodesForDebug();
        } 

		private void PrintBarcodesForDebug()
		{
			List<string> barcodes = visitsAndPackages
				.SelectMany(kvp => kvp.Value)
				.Select(v => v.PackageIdentity).ToList();

			string www = "https://free-barcode.com/BarcodeOnline/BulkBarcodeGeneratorMobile.asp?" +
				$"bc1={string.Join("%0D%0A", barcodes)}%0D%0A&" +
				"bc2=8&bc3=3.5&bc4=1.2&bc9=1&bc5=11&bc6=11&bc7=Arial&bc8=15";
		}

		/// <summary>
		/// In browsing mode the button only goes back. Otherwise it takes the Exceptions from the
		/// selected route's copy of this visit, then lets LoadEndManager pick one of three
		/// callbacks: do nothing, finish (DoLoadDoneAction), or open LoadEndPackagesFragment.
		/// </summary>
		private void ButtonLoadDone_Click(object sender, EventArgs e)
		{
			if (SelectedRouteFragment.BrowsingMode)
			{
				Activity.OnBackPressed();
				return;
			}
				
            JsonVisit foundLoadVisit = SelectedRouteFragment.Current.SelectedRoute.Visits.FirstOrDefault(v => v.VisitId == loadVisit.VisitId);

			loadVisit.Exceptions = foundLoadVisit.Exceptions;

			LoadEndManager.HandleLoadEnd(loadVisit, Activity,
                () => { },
                () =>
                {
                    DoLoadDoneAction();
                },
                () =>
                {
                    LoadEndPackagesFragment.LoadVisit = loadVisit;
                    // The packages screen calls this action when it ends. It runs the end check
                    // again, where the first callback now goes back and the third does nothing.
                    LoadEndPackagesFragment.LoadEndAction = () =>
                    {
                        LoadEndManager.HandleLoadEnd(loadVisit, Activity,
                            () => Activity.OnBackPressed(),
                            () =>
                            {
                                DoLoadDoneAction();
                            },
                            () => { },
                            "Suorita purku kohteessa: "
                        );
                    };
                    Fragment frag = new LoadEndPackagesFragment();
                    RoutesFragment rf = (RoutesFragment)FragmentManager.FindFragmentByTag("routesFragment");
                    rf.ShowFragment(frag, "loadEndPackagesFragment");
                }
            );
        }

        /// <summary>
        /// Finishes loading for the stop. RestoreActionEvent first recomputes the visit type. A
        /// load-only visit, or a load-unload visit whose unload is done, is stamped, filled with
        /// scanned packages, queued and sent, then saved and removed. A load-unload visit still
        /// waiting for its unload is marked IsLoadDone and handed to the selected route fragment.
        /// </summary>
        private void DoLoadDoneAction()
        {
			Log(TRACE, "DoLoadDoneAction()");
            try
            {
                Log(TRACE, "Visit count           " + visits.Count);
                Log(TRACE, "loadVisit.ActionEvent " + loadVisit?.ActionEvent);

				RestoreActionEvent();

                Log(TRACE, "restored ActionEvent " + loadVisit?.ActionEvent);

                // Because && binds tighter than ||, this reads LASTAUS, or LASTAUSPURKU with
                // IsUnloadDone true.
                if (visits.Count > 0 && (loadVisit.ActionEvent == ActionEvent.LASTAUS ||
					loadVisit.ActionEvent == ActionEvent.LASTAUSPURKU && loadVisit.IsUnloadDone == true))
				{
					// Arrival and departure get the same moment, because the visit is completed in
					// a single step.
					loadVisit.Arrived = new JsonTimedEvent { DT = Utils.GetDateNow() };
					loadVisit.Departed = new JsonTimedEvent { DT = Utils.GetDateNow() };
					CopyScanns(loadVisit, visitsAndPackages);
                    Log(TRACE, "visitsAndPackages copied");
					RequestOrderManager.GetRequestOrderManager().Add2PendingVisits(selectedRoute, loadVisit);
                    Log(TRACE, "added to pending visits");
                    ((RoutesActivity)Activity).StartService(loadVisit, selectedRoute, "visit");
                    Log(TRACE, "service started for sending loadVisit");
					var frag = ((SelectedRouteFragment)FragmentManager.FindFragmentByTag("selectedRouteFragment"));
					loadVisit.Visited = true;
					frag.SaveAndRemoveSelectedVisit(loadVisit);
				}
				else if (visits.Count > 0 && loadVisit.ActionEvent == ActionEvent.LASTAUSPURKU)
				{
					loadVisit.IsLoadDone = true;
					RoutesActivity act = (RoutesActivity)Activity;
					SelectedRouteFragment srf = (SelectedRouteFragment)FragmentManager.FindFragmentByTag("selectedRouteFragment");
					srf.UpdateLoadUnloadVisit(loadVisit, visitsAndPackages, () => 
					{
						if (fragMg.BackStackEntryCount > 0)
						{
							fragMg.PopBackStack();
						}
						else
						{
							Activity.OnBackPressed();
						}
					}, 
					() =>
					{
						loadVisit.Arrived = new JsonTimedEvent { DT = Utils.GetDateNow() };
						loadVisit.Departed = new JsonTimedEvent { DT = Utils.GetDateNow() };
						CopyScanns(loadVisit, visitsAndPackages);
						RequestOrderManager.GetRequestOrderManager().Add2PendingVisits(selectedRoute, loadVisit);
						act.StartService(loadVisit, selectedRoute, "visit");
						loadVisit.Visited = true;
						srf.SaveAndRemoveSelectedVisit(loadVisit);
						if (fragMg.BackStackEntryCount > 0)
						{
							fragMg.PopBackStack();
						}
						else
						{
							Activity.OnBackPressed();
						}
					});
				}
			}
            catch (Exception ex)
            {
                Log(ERROR, "ButtonLoadDone_Click() - Exception: {0}", ex.ToString());
            }

            // This closes the fragment after a finished visit or any non-LASTAUSPURKU visit. That
            // includes LASTAUS with no drop visits, where neither branch above ran. An unfinished
            // LASTAUSPURKU visit stays open here and is left to the callbacks.
            if (loadVisit.Visited || loadVisit.ActionEvent != ActionEvent.LASTAUSPURKU)
            {
				if (fragMg.BackStackEntryCount > 0)
				{
					Log(TRACE, "PopBackStack()");
					fragMg.PopBackStack();
				}
				else
				{
					Log(TRACE, "OnBackPressed()");
					Activity.OnBackPressed();
				}
			}
		}

		/// <summary>
		/// Sets LASTAUSPURKU if the load visit's VisitId appears among the drop visits of any
		/// LoadToDropMapping entry, meaning this stop is also an unload stop. Otherwise it sets
		/// LASTAUS.
		/// </summary>
		private void RestoreActionEvent()
		{
			var DB = DatabaseManager.GetDatabaseManager();
			var foundRoute = DB.GetJsonRoute(SelectedRouteFragment.Current.SelectedRoute);
			if (SelectedRouteFragment.Current.Presentation.LoadToDropMapping.Any(x => x.Value.Any(y => y.VisitId == loadVisit.VisitId)))
				loadVisit.ActionEvent = ActionEvent.LASTAUSPURKU;
			else
				loadVisit.ActionEvent = ActionEvent.LASTAUS;
		}

		private void DismissFrgActions()
		{
			// Needs both Visited and a departure time before it closes the fragment, so a visit
			// marked visited with no departure time keeps the view open.
			if (loadVisit.Visited && loadVisit.Departed.DT != null)
			{
				if (fragMg.BackStackEntryCount > 0)
				{
					fragMg.PopBackStack();
				}
				else
				{
					Activity.OnBackPressed();
				}
			}
		}

		/// <summary>
		/// Flattens every visit's package list and appends each package scanned for loading or for
		/// unloading to the load visit. It creates the list first if it is null.
		/// </summary>
		void CopyScanns(JsonVisit loadVisit, Dictionary<JsonVisit, List<JsonPlannedPackage>> vap)
		{
			var packages = vap.SelectMany(kvp => kvp.Value);

			if (loadVisit.Packages == null)
				loadVisit.Packages = new List<JsonPlannedPackage>();

			foreach (var p in packages)
			{
				if (p.Scanned || p.UnloadScanned)
					loadVisit.Packages.Add(p);
			}
		}

		/// <summary>
		/// For each scanned package in the given visits, an unplanned one first gets a new
		/// pick-task copy with this LoadVisitId, added to the load visit. Then the first load
		/// package with the same PackageIdentity is marked scanned, so the new copy or an earlier
		/// one with that identity gets the flag.
		/// </summary>
		void CopyScanns(JsonVisit loadVisit, List<JsonVisit> visits)
		{ 
            visits.Select(v => v.Packages)
                .ToList()
                .SelectMany(package => package.Where(p => p.Scanned))
                .ToList()
                .ForEach(scannedPkg =>
                {
					JsonPlannedPackage loadPkg;
					if (scannedPkg.Unplanned)
                    {
						JsonPlannedPackage newUnplannedLPkg = new JsonPlannedPackage();
						// The list names the ParentVisit and Task properties for PropertyCopy.
						// Task is set explicitly right after.
						PropertyCopy(ref scannedPkg, ref newUnplannedLPkg,
                            new List<string> { nameof(scannedPkg.ParentVisit), nameof(scannedPkg.Task) }
						);
                        newUnplannedLPkg.LoadVisitId = loadVisit.VisitId;
                        newUnplannedLPkg.Task = "pick";
                        newUnplannedLPkg.Unplanned = true;
						loadVisit.Packages.Add(newUnplannedLPkg);
                    }
                    loadPkg = loadVisit.Packages
                        .Find(p => p.PackageIdentity == scannedPkg.PackageIdentity);
					if(loadPkg != null)
						loadPkg.Scanned = true;
                });
        }

        /// <summary>
        /// Replaces the content of FrameContainer with slide animations and adds it to the back
        /// stack, so Back returns to this fragment.
        /// </summary>
        void ShowFragment(Fragment frag, string tag = null)
        {
            FragmentTransaction ft = fragMg.BeginTransaction();
            ft.SetCustomAnimations(Resource.Animation.slide_in_right,
                                   Resource.Animation.slide_out_left,
                                   Resource.Animation.slide_in_left,
                                   Resource.Animation.slide_out_right);

            if (tag is not null)
                ft.Replace(Resource.Id.FrameContainer, frag, tag);
            else
                ft.Replace(Resource.Id.FrameContainer, frag);

            ft.AddToBackStack(null);
            ft.Commit();
        }


        public IScannResultUser.UnplannedLoadPkgScheme GetUnplannedLoadScheme()
        {
            // Reports DismissWithNotification as this fragment's scheme for unplanned load
            // packages.
            return IScannResultUser.UnplannedLoadPkgScheme.DismissWithNotification;
        }

		public void AddUnplannedPackage(string barcode)
		{
		}


		private UnitsScanFragment.ScanMode _scanMode;
		public UnitsScanFragment.ScanMode ScanMode 
		{
			get { return _scanMode; }
			set { _scanMode = value; }
		}

		ScannResultManager mScanResHndlr;
		public ScannResultManager MScanResHndlr
		{
			get { return mScanResHndlr; }
		}

		/// <summary>
		/// Must run before any scan result arrives, because both scan handlers call mScanResHndlr.
		/// </summary>
		public void InitScanning()
		{
			ScanMode = UnitsScanFragment.ScanMode.Load;
			mScanResHndlr = new ScannResultManager(this);
		}

		public Android.App.Activity GetActivity()
		{
			return Activity;
		}

		/// <summary>
		/// Rebuilds the totals label. Plain counts include only planned packages that have a cargo
		/// name and an identity. The KY counts take planned identities starting with LPKY and count
		/// each distinct one once. Example: 5 counted packages with 3 scanned, plus LPKY units
		/// "LPKY1" (listed twice) and "LPKY2" with only "LPKY1" scanned, give "3/5  KY: 1/2". When
		/// the load visit holds scanned unplanned LPKY packages, a second line shows their number
		/// over 0.
		/// </summary>
		public void Refresh()
		{
			//pikaluenta yht valoss + toimestatuskiloissa
			int loads = visits
						 .Select(v => VisitsAndPackages
									  .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
									  .Where(pp => pp.CargoName != null &&
												   pp.PackageIdentity != null &&
												   !pp.Unplanned).Count())
						 .Sum();
            //pikaluenta tehty valoss + toimestatuskiloissa
            int loadsScanned = visits
						 .Select(v => VisitsAndPackages
									  .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
									  .Where(pp => pp.CargoName != null &&
												   pp.PackageIdentity != null &&
												   pp.Scanned &&
												   !pp.Unplanned).Count())
						 .Sum();
			//pikaluenta yht kuljetusyksikoissa
			int cLoads = visits
							.SelectMany(v => VisitsAndPackages
											 .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
											 .Where(pp => pp.PackageIdentity != null &&
														  pp.PackageIdentity.StartsWith("LPKY") &&
														  !pp.Unplanned))
							.Select(pp => pp.PackageIdentity)
							.Distinct()
							.Count();
            //pikaluenta tehty kuljetusyksikoissa
            int cLoadsScanned = visits
							.SelectMany(v => VisitsAndPackages
											 .FirstOrDefault(vp => vp.Key.VisitId == v.VisitId).Value
											 .Where(pp => pp.PackageIdentity != null &&
														  pp.PackageIdentity.StartsWith("LPKY") &&
														  !pp.Unplanned && 
                                                          pp.Scanned))
							.Select(pp => pp.PackageIdentity)
							.Distinct()
							.Count();
            //tehty suunnittelematon kuljetusyksikkopikaluenta
            int unplannedPackages = LoadVisit.Packages?.Where(p => p.Scanned && p.Unplanned && 
                                    p.PackageIdentity.StartsWith("LPKY")).Count() ?? 0;
            if (unplannedPackages == 0)
            {
                if (cLoads == 0)
                    tvScannTotals.Text = $"{loadsScanned}/{loads}";
				else
					tvScannTotals.Text = $"{loadsScanned}/{loads}  KY: {cLoadsScanned}/{cLoads}";
            }
            else
            {
                if (cLoads == 0)
                    tvScannTotals.Text = $"{loadsScanned}/{loads}\n" +
                        $"Suunnittelematon kuljetusyksikköluenta {unplannedPackages}/0";
				else
					tvScannTotals.Text = $"{loadsScanned}/{loads}  KY: {cLoadsScanned}/{cLoads}\n" +
						$"Suunnittelematon kuljetusyksikköluenta {unplannedPackages}/0";
			}
        }

		public void EndScanning()
		{
		}

		public void MarkMobileVisionScanningAsFinishedFromCurrentThread()
		{
		}

		void HandleMobileVisionScanResult(MobileVisionScanResultEventArgs args)
		{
            HandleScanResult(args.Barcode);
            // The local HandleScanResult is empty, so the scan result manager does the actual
            // handling, with false as its third argument.
            mScanResHndlr.HandleScanResult(args.Barcode, args.Type, false);
		}

        void HandleScanResult(string barCode)
        {
        }


        /// <summary>
        /// Scanning is restarted on the UI thread through the static activity reference, so it can
        /// be called from other threads. justResume is passed through unchanged.
        /// </summary>
        public void ResumeScanning(bool? justResume = null)
        {
            RoutesActivity.CurrentRoutesAct.RunOnUiThread(() => ButtonScanning_Click(null, null, justResume));
        }

		void ButtonScanning_Click(object sender, EventArgs e, bool? justResume = null)
		{
			Log(TRACE, "ButtonScanning_Click - Scanning start");
			try
			{
                const string message = "Lue kollilappu";

                // Callback for each recognized code: Item1 is the barcode and Item2 the value
                // passed to the manager as the type. Unknown packages trigger a toast through the
                // supplied action.
                void recognizeBarcodeAction((string, string) pair) 
                {
					HandleScanResult(pair.Item1); 
					mScanResHndlr.HandleScanResult(pair.Item1, pair.Item2, false,
						() => Utils.ShowUnknownPkgToast(RoutesActivity.Current, pair.Item1));
				}

				// A null justResume is treated as false.
				ScanningManager.StartScan(message, recognizeBarcodeAction, justResume: justResume ?? false);
            }
			catch (Java.Lang.Exception ex)
            {
                Log(ERROR, "LoadCargoFragment.Scanning - StartScanning(): Exception: " + ex.ToString());
            }

		}

		#region dummy
		/// <summary>
		/// These members either do nothing or are plain properties, and nothing else in this class
		/// reads or writes them.
		/// </summary>
		public List<JsonVisit> RouteVisits { get; set; }
		public JsonVisit UnloadVisit { get; set; }
		public SubException SubExcept { get; set; }

		public List<string> Barcodes { get; set; }

		public List<Java.IO.File> CapturedImages { get; set; }

		public string nameClarification { get; set; }

		public string autographDataAsBase64String { get; set; }

		public string contentType { get; set; }

		public void ScannAgainActions()
		{
		} 

		public void InformUnknownPackageActions(string barcode)
		{
		}

		public void OnRouteOnPlaceActions(string barcode)
		{
		} 

		public void OnRouteDifferentPlaceActions()
		{
		}

		public void BarCodeScanned(string barCode)
		{
		}
		#endregion
	}
}
