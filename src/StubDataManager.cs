/*
 * Provides test and simulation helpers: static flags that switch on offline, polling,
 * JSON-collection and stub-simulation behaviour, plus a nested scanning simulator that fills a
 * barcode queue from whichever load, unload or wizard screen is visible and hands the barcodes out
 * one at a time with a cooldown. Volume-key shortcuts bind an action name to a delegate and store
 * that name in shared preferences, so LoadShortcutsFromPrefs can rebuild the binding later. Dialog
 * helpers pick routes and visits from the database for message and failing-visit stubs. Further
 * helpers convert database routes, visits and packages into JSON models, generate dummy barcodes
 * and print or log route data. Instance members are reached through a lazily created singleton
 * that keeps whichever database manager it was first given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Util;
using CalvaTo.DataModels;
using CalvaTo.Fragments;
using CalvaTo.JsonModels;
using CalvaTo.Managers;
using CalvaTo.MLKit;
using CalvaTo.NLog;
using CalvaTo.utils;
using Newtonsoft.Json;
using static CalvaTo.Utils;
using Log = Android.Util.Log;

namespace CalvaTo
{
	// This class tries to generate datas for testing
	// Store stub datas to easily refresh and regenerate datas
	public class StubDataManager
	{
		public bool InjectStubExceps { get; set; }

		public static bool OffLineDevMode { get; set; } = false;
		
		// Enable poll before each forget
		public static bool PollBeforeForget { get; set; } = false;

		// Store json-strings for testing code ideas
		public static bool CollectJsons { get; set; } = false;
		// Json strings
		public static List<string> Jsons { get; set; } = new List<String>();

		// if a route has been tested to receive
		public static bool ReceiveRouteTest { get; internal set; } = false;

		/// <summary>
		/// All simulator state is static, so only one scanning simulation can run at a time across
		/// the whole app.
		/// </summary>
		public class ScanningSim
		{
			/// <summary>
			/// Cooldown in seconds; the check uses a strict greater-than, so a second barcode is
			/// released only after more than 5 seconds have passed.
			/// </summary>
			private static int SimBarcodeTimeOut = 5;
			/// <summary>
			/// Stays null until the first barcode or "End" has been handed out, which lets the very
			/// first call through without any timing check.
			/// </summary>
			private static DateTime? LastBarcodeSimTime = null;
			/// <summary>
			/// Set to true by every SetupFakeScanning4Testing overload and back to false by
			/// TakeSimBarcode once the queue is empty.
			/// </summary>
			public static bool Simulate { get; internal set; } = false;

			/// <summary>
			/// Returns null during the cooldown, otherwise pops the last queued barcode, so the
			/// queue is consumed in reverse order. Once the queue is empty it returns "End" and
			/// turns Simulate off. For example, with a queue of [A, B, C] the first call returns C,
			/// a call 3 s later returns null and a call 6 s after C returns B. ScannSimBarcodes
			/// must already be assigned, or the Count check throws.
			/// </summary>
			public static string TakeSimBarcode()
			{
				string takenScannedValue = null;

				// Several simulated scanning barcodes are taken with only one scanning key touch
				// we need to wait that timeout time cools down before accepting next barcode
				if (DecideIfReturningBarcode() == false) 
					return null;

				// TakeLast(1).FirstOrDefault() yields null for an empty list instead of throwing;
				// the Count check below decides what happens in that case.
				var lastScannedValue = ScannSimBarcodes.TakeLast(1).FirstOrDefault();
				if (ScannSimBarcodes.Count > 0)
				{
					// Remove deletes the first equal string. If identities are duplicated, the
					// list still shrinks by one and the same value is returned.
					ScannSimBarcodes.Remove(lastScannedValue);
					takenScannedValue = lastScannedValue;
				}
				else
				{
					Simulate = false;
					// This sentinel value tells the caller that the simulated run has finished.
					takenScannedValue = "End"; 
				}

				// The clock is reset after "End" as well, so the cooldown applies to that value
				// too.
				LastBarcodeSimTime = DateTime.Now;

				return takenScannedValue;
			}
			/// <summary>
			/// Returns true on the very first call. After that it returns true only when more than
			/// SimBarcodeTimeOut seconds separate now from LastBarcodeSimTime, measured in local
			/// time.
			/// </summary>
			private static bool DecideIfReturningBarcode()
			{
				bool decision = false;

				// first call to this means that without further checking firs barcode is sent 
				if (LastBarcodeSimTime != null)
				{
					var currentTime = DateTime.Now;
					var sinceLastBarcodeScan = currentTime - LastBarcodeSimTime;

					if (sinceLastBarcodeScan.Value.TotalSeconds > SimBarcodeTimeOut) decision = true;
				}
				else return true;

				return decision;
			}
			
			/// <summary>
			/// Queue that TakeSimBarcode consumes from its end; it stays null until
			/// ScanSimCurrentVisit or the setter assigns it.
			/// </summary>
			public static List<string> ScannSimBarcodes { get; set; } 

			/// <summary>
			/// Marks every planned package of the visible visit as scanned directly through that
			/// screen's scan handler, without going through the barcode queue.
			/// SelectedRouteFragment.Current must be set. If no screen is visible, currentVisit is
			/// null and the filter lambda throws as soon as a visit pair is enumerated.
			/// </summary>
			public static void ToScannedCurrentVisit()
			{
				JsonRoute currentRoute = SelectedRouteFragment.Current.SelectedRoute;

				var (isLoad, currentVisit, scanHndlr) = GetCurrentVisit();
				var plannedPkgs = GetPlannedPkgs(isLoad, currentVisit, currentRoute);

				foreach (var pkg in plannedPkgs)
				{
					// Packages without an identity are left unscanned.
					if (pkg.PackageIdentity != null)
					{
						// Packages whose identity starts with "LPKY" are flagged
						// AllAttachedPackages before they are passed to the handler.
						if (pkg.PackageIdentity.StartsWith("LPKY"))
						{
							pkg.AllAttachedPackages = true;
						}

						// The tuple order is identity, unit-load identity, then the package
						// itself.
						scanHndlr.SetPackageScanned(new Tuple<string, string, JsonPlannedPackage>(pkg.PackageIdentity, pkg.UnitLoadIdent, pkg));
					}
				}
			}

			/// <summary>
			/// When loading, this picks the pairs whose pick visit is the current visit; when
			/// unloading, it picks the pairs whose drop visit is. With the sample route below, drop
			/// visit 8891 collects the packages of both pairs, the ones picked at 8885 and at 8890.
			/// </summary>
			private static IEnumerable<JsonPlannedPackage> GetPlannedPkgs(bool isLoad, JsonVisit currentVisit, JsonRoute currentRoute)
			{
				return isLoad
					? currentRoute.VisitPairs.Where(vp => vp.pickVisitId == currentVisit.VisitId)
						.SelectMany(vp => vp.planPkgs)
					: currentRoute.VisitPairs.Where(vp => vp.dropVisitId == currentVisit.VisitId)
						.SelectMany(vp => vp.planPkgs);
			}

			/// <summary>
			/// The screens are checked in a fixed priority order: load, then unload, then wizard,
			/// and the first visible one wins. For the wizard, the phase named "Skannaus" is cast
			/// to the load or unload phase type depending on WizardFragment.Task being "pick" or
			/// "drop". Any other case returns (false, null, null). If the phase is missing, the
			/// cast of null succeeds and the property access then throws.
			/// </summary>
			private static (bool, JsonVisit, ScannResultManager) GetCurrentVisit()
			{
				LoadCargoFragment currentLoad = LoadCargoFragment.Current;
				UnloadCargoFragment currentUnload = UnloadCargoFragment.Current;
				WizardFragment currentWizard = WizardFragment.Current;

				if (currentLoad is { IsVisible: true })
					return (true, currentLoad.LoadVisit, currentLoad.MScanResHndlr);

				if (currentUnload is { IsVisible: true })
					return (false, currentUnload.Visit, currentUnload.MScanResHndlr);

				if (currentWizard is { IsVisible: true })
				{
					var curPhase = currentWizard.Adapter.Phases.FirstOrDefault(ph => ph.Name == "Skannaus");
					if (WizardFragment.Task == "pick")
					{
						var loadWiz = (WizardFragment.LoadScanningPhase)curPhase;
						return (true, loadWiz.LoadVisit, loadWiz.MScanResHndlr);
					}

					if (WizardFragment.Task == "drop")
					{
						var unloadWiz = (WizardFragment.UnloadScanningPhase)curPhase;
						return (false, unloadWiz.Visit, unloadWiz.MScanResHndlr);
					}
				}

				return (false, null, null);
			}

			
			/// <summary>
			/// Resets the queue to an empty list first, because the load setup appends to it.
			/// Unlike GetCurrentVisit, every visible screen is handled in turn. The unload and
			/// wizard setups replace the list, so the last visible screen decides its contents.
			/// </summary>
			public static void ScanSimCurrentVisit(Activity act)
			{
				ScannSimBarcodes = new List<string>();

				LoadCargoFragment currentLoad = LoadCargoFragment.Current;
				UnloadCargoFragment currentUnload = UnloadCargoFragment.Current;
				WizardFragment currentWizard = WizardFragment.Current;
				JsonRoute currentRoute = SelectedRouteFragment.Current.SelectedRoute;

				if (currentLoad is { IsVisible: true })
				{
					SetupFakeScanning4Testing(currentLoad, currentRoute);
				}

				if (currentUnload is { IsVisible: true })
				{
					SetupFakeScanning4Testing(currentUnload, currentRoute);
				}

				if (currentWizard is { IsVisible: true })
				{
					SetupFakeScanning4Testing(currentWizard, currentRoute);
				}
			}

			public static Dictionary<string, (string, int)> SecondPhaseBarcodeAndFormatsMap =
				new Dictionary<string, (string, int)>
				{
					{ "782436964647", ("7824369646470430", 8) },
					{ "959753098", ("GE959753098FI", 2) },
					{ "187454265", ("187454265", 2) }
				};

			/// <summary>
			/// For "pick", the queue gets the identities of all packages of every visit in
			/// VisitsAndPackages; for "drop", it gets every package the visit manager holds. With
			/// any other task the queue stays empty while Simulate still becomes true, so the first
			/// TakeSimBarcode returns "End".
			/// </summary>
			private static void SetupFakeScanning4Testing(WizardFragment currentWizard, JsonRoute currentRoute)
			{
				var curPhase = currentWizard.Adapter.Phases.FirstOrDefault(ph => ph.Name == "Skannaus");

				if (WizardFragment.Task == "pick")
				{
					var loadWiz = (WizardFragment.LoadScanningPhase)curPhase;
					ScannSimBarcodes = loadWiz.VisitsAndPackages.SelectMany(vp => vp.Value.Select(p => p.PackageIdentity))
						.ToList();
				}

				if (WizardFragment.Task == "drop")
				{
					var unLoadWiz = (WizardFragment.UnloadScanningPhase)curPhase;
					ScannSimBarcodes = unLoadWiz.VisitMngr.GetAllPkgs().Select(p => p.PackageIdentity).ToList();
				}

				Simulate = true;
			}

			/// <summary>
			/// Queues the identities of the packages dropped at the unload screen's visit. Packages
			/// without an identity add null entries, and TakeSimBarcode returns those as null, the
			/// same value it returns during the cooldown.
			/// </summary>
			private static void SetupFakeScanning4Testing(UnloadCargoFragment currentUCF, JsonRoute currentRoute)
			{
				Simulate = true;
				ScannSimBarcodes =
					currentRoute.VisitPairs.Where(vp => vp.dropVisitId == currentUCF.Visit.VisitId)
						.SelectMany(vp => vp.planPkgs).Select(p => p.PackageIdentity).ToList();
			}

			/// <summary>
			/// Appends, for each unload visit of the load screen, the packages dropped there. The
			/// list must already exist, as ScanSimCurrentVisit ensures, or AddRange throws.
			/// </summary>
			private static void SetupFakeScanning4Testing(LoadCargoFragment currentLCF, JsonRoute currentRoute)
			{
				Simulate = true;
				foreach (var uv in currentLCF.GetUnloadVisits())
				{
					var pkgs = currentRoute.VisitPairs.Where(vp => vp.dropVisitId == uv.VisitId)
						.SelectMany(vp => vp.planPkgs).Select(p => p.PackageIdentity).ToList();
					ScannSimBarcodes.AddRange(pkgs);
				}
			}
		}

		/// <summary>
		/// Lookup entry filtered by GetIdNamePairByType; the nullable flags stay null unless the
		/// table sets them.
		/// </summary>
		public class IdNameTypePair
		{
			public int ID { get; set; }
			public string Name { get; set; }
			public string Type { get; set; }
			public bool? SkipPhase { get; set; }
			public bool? Sign { get; set; }
		}

		/// <summary>
		/// Routes queued by AddSimulatedRoutePollResult; this class only ever adds to the list.
		/// </summary>
		public static List<Route> PollRouteInjects { get; set; } = new List<Route>();

		/// <summary>
		/// Static switch backed by stubSimMode; ConfigureSim sets it from a yes/no dialog.
		/// </summary>
		public  static bool StubSimMode
		{
			get
			{
				return stubSimMode;
			}
			set
			{
				stubSimMode = value;
			}
		}
		private static bool stubSimMode = false;
		LoggerClass logger = new LoggerClass();
		/// <summary>
		/// Lazily created singleton shared by both GetRouteStubDataManager overloads.
		/// </summary>
		static StubDataManager Instance = null;
		IDatabaseManager mDb;

		/// <summary>
		/// Uses the default database manager, but only when no instance exists yet; otherwise it
		/// returns the existing instance unchanged.
		/// </summary>
		public static StubDataManager GetRouteStubDataManager()
		{
			var Db = DatabaseManager.GetDatabaseManager();
			Instance = Instance != null ? Instance : new StubDataManager(Db);
			return Instance;
		}
		/// <summary>
		/// pDb is ignored if an instance already exists, so a caller that needs a specific manager
		/// must be the first to call.
		/// </summary>
		public static StubDataManager GetRouteStubDataManager(IDatabaseManager pDb)
		{
			Instance = Instance != null ? Instance : new StubDataManager(pDb);
			return Instance;
		}

		private StubDataManager(IDatabaseManager pDb)
		{
			mDb = pDb;
		}

		/// <summary>
		/// Only Test takes this lock.
		/// </summary>
		private object testLock = new Object();
		public void SelectStubDataAction(Activity act)
		{
		}

		SelectDialog<RealmRoute> dlg;

		/// <summary>
		/// Table that GetIdNamePairByType filters by Type: IDs 1–4 are "DeliveryType" and IDs 5–9
		/// are "DeliveryPlaceType". SkipPhase and Sign are set on one entry each.
		/// </summary>
		List<IdNameTypePair> idNameTypePairs = new List<IdNameTypePair>
		{
			new IdNameTypePair  { ID = 1,  Name = "Laatikko",                        Type = "DeliveryType", SkipPhase = true },
			new IdNameTypePair  { ID = 2,  Name = "Valtakirja",                      Type = "DeliveryType"},
			new IdNameTypePair  { ID = 3,  Name = "Avain",                           Type = "DeliveryType"},
			new IdNameTypePair  { ID = 4,  Name = "Vastaanottajan allekirjoitus",    Type = "DeliveryType", Sign = true},
			new IdNameTypePair  { ID = 5,  Name = "Aula/Vastaanottovirkailija",      Type = "DeliveryPlaceType"},
			new IdNameTypePair  { ID = 6,  Name = "Lähtevä/saapuva tavara",          Type = "DeliveryPlaceType"},
			new IdNameTypePair  { ID = 7,  Name = "Postihuone",                      Type = "DeliveryPlaceType"},
			new IdNameTypePair  { ID = 8,  Name = "Yksityisasunto",                  Type = "DeliveryPlaceType"},
			new IdNameTypePair  { ID = 9,  Name = "Vartija",                          Type = "DeliveryPlaceType"}
		};

		/// <summary>
		/// Sample JsonRoute text with three visits and two visit pairs; pick visits 8885 and 8890
		/// both drop at 8891. The "LPKY" identities are unit loads that other packages refer to
		/// through unitLoadIdent.
		/// </summary>
		string test_SALO_HS_RUNKO3 =
			"{\"ident\":\"002\",\"name\":\"SALO HS-RUNKO3\",\"planStartDT\":\"2017-11-28T19:59:00\",\"visits\":[{\"exceptions\":null,\"planPkgs\":[],\"packages\":null,\"visitId\":8885,\"placeId\":14089,\"placeName\":\"TERMINAALI VANTAA\",\"address\":\"Hupimaantie 45\",\"postalCode\":\"45234\",\"town\":\"Vantaan maakunta\",\"isHazMat\":true,\"wgs84\":{\"lat\":60.255096436,\"lon\":24.81546402},\"planArriveDT\":\"2017-11-28T19:59:00\",\"planDepartDT\":\"2017-11-28T20:00:00\",\"info\":\"\"},{\"exceptions\":null,\"planPkgs\":[],\"packages\":null,\"visitId\":8890,\"placeId\":14090,\"placeName\":\"PAINOTALO\",\"wgs84\":{\"lat\":60.286781311,\"lon\":24.856214523},\"planArriveDT\":\"2017-11-28T20:09:21\",\"planDepartDT\":\"2017-11-28T20:10:21\",\"info\":\"\"},{\"exceptions\":null,\"planPkgs\":[],\"packages\":null,\"visitId\":8891,\"placeId\":14091,\"placeName\":\"TERMINAALI SALO\",\"wgs84\":{\"lat\":60.382190704,\"lon\":23.101671219},\"planArriveDT\":\"2017-11-28T21:52:37\",\"planDepartDT\":\"2017-11-28T21:53:37\",\"info\":\"\"}],\"visitPairs\":[{\"pickVisitId\":8885,\"dropVisitId\":8891,\"planPkgs\":[{\"ident\":\"LPKY900000000165\",\"packageTypeName\":\"Kytkematon k.yks.\",\"pickNeed\":4,\"dropNeed\":0},{\"task\":null,\"ident\":\"LPKY900021643884\",\"packageTypeName\":\"Kytkematon 2 k.yks.\",\"pickNeed\":4,\"dropNeed\":0},{\"task\":null,\"ident\":\"LPKY900021643883\",\"packageTypeName\":\"Kytketty k.yks.\",\"pickNeed\":4,\"dropNeed\":0},{\"task\":null,\"cargoName\":\"AKL\",\"ident\":\"0100000000000001TEC\",\"unitLoadIdent\":\"LPKY900021643883\",\"packageTypeName\":\"Kolli 1\",\"pickNeed\":4,\"dropNeed\":2},{\"task\":null,\"cargoName\":\"AKL\",\"ident\":\"0100000000000002TEC\",\"unitLoadIdent\":\"LPKY900021643883\",\"packageTypeName\":\"Kolli 2\",\"pickNeed\":4,\"dropNeed\":2},{\"task\":null,\"cargoName\":\"PERUNA\",\"ident\":\"0100000000000022TEC\",\"unitLoadIdent\":\"LPKY900021643883\",\"packageTypeName\":\"Kolli 6\",\"pickNeed\":4,\"dropNeed\":2},{\"task\":null,\"cargoName\":\"MATTO\",\"ident\":\"0100000000000022TEC\",\"packageTypeName\":\"Kolli 7\",\"pickNeed\":1,\"dropNeed\":2},{\"task\":null,\"cargoName\":\"AKL\",\"ident\":\"0100000000000003TEC\",\"unitLoadIdent\":\"LPKY900000000165\",\"packageTypeName\":\"Kolli 3\",\"pickNeed\":1,\"dropNeed\":1},{\"task\":null,\"cargoName\":\"AKL\",\"ident\":\"0100000000000004TEC\",\"packageTypeName\":\"Kolli 4\",\"pickNeed\":1,\"dropNeed\":1},{\"task\":null,\"cargoName\":\"AKL\",\"ident\":\"0100000000000005TEC\",\"packageTypeName\":\"Kolli 5\",\"unitLoadIdent\":\"LPKY900021643883\",\"pickNeed\":1,\"dropNeed\":2}]},{\"pickVisitId\":8890,\"dropVisitId\":8891,\"planPkgs\":[{\"task\":null,\"cargoName\":\"KOT-SAN\",\"ident\":\"0100000000000011TEC\",\"packageTypeName\":\"Kolli 11\"},{\"task\":null,\"cargoName\":\"KOT-SAN\",\"packageTypeName\":\"Kolli 6\"}]}],\"cancel\":false,\"packages\":null}";

		/// <summary>
		/// Builds a menu with ClearShortCuts, Cancel and one entry per RouteMainActionsDict key;
		/// choosing a key opens SetShortCut to bind it to a volume key.
		/// </summary>
		private static void SetShortCuts(Activity act)
		{
			var actionOptions = new Dictionary<String, Action>
				{
					{ "ClearShortCuts", () => ClearShortCuts() },
					{ "Cancel", () => { } }
				};

			foreach (var pair in RouteMainActionsDict)
			{
				// Each foreach iteration captures its own pair, so every menu entry binds its own
				// action and name.
				actionOptions.Add(pair.Key, () => SetShortCut(pair.Value, pair.Key));
			}

			ShowDialog(act, actionOptions, ("Stub data action", "Clear or Select action to set shortcut"));
		}

		public static void ToScannedCurrentVisit()
		{
			ScanningSim.ToScannedCurrentVisit();
		}

		public static void SelectCamUI()
		{
			CamDiagnostics.SelectCamUI();
		}

		/// <summary>
		/// The dictionary keys serve as both labels and values, so the click handler gets the key
		/// string back and invokes the action stored under it.
		/// </summary>
		private static void ShowDialog(Activity act, Dictionary<String, Action> routeMainActionsDict, (string, string) title_txt)
		{
			var selDlg = new SelectDialog<String>(
				title_txt.Item1,
				title_txt.Item2,
				(s, o) => routeMainActionsDict[(String)o].Invoke(),
				(s, e) => { },
				routeMainActionsDict.Keys.ToList(),
				routeMainActionsDict.Keys.ToList(),
				act);
			selDlg.Show();
		}

		/// <summary>
		/// Clears only the in-memory bindings; the stored preference names remain, so
		/// LoadShortcutsFromPrefs brings them back on its next call.
		/// </summary>
		private static void ClearShortCuts()
		{
			StubDataManager.VolDownAction = null;
			StubDataManager.VolUpAction = null;
		}


		/// <summary>
		/// A null value means the key has no binding; actionName is kept so dialogs can show the
		/// current binding.
		/// </summary>
		public static (Action action, string actionName)? VolDownAction { get; set; }
		public static (Action action, string actionName)? VolUpAction { get; set; }

		/// <summary>
		/// These keys are the names stored in preferences. Renaming a key makes a stored name fail
		/// with KeyNotFoundException when the rebuilt delegate runs.
		/// </summary>
		private static Dictionary<String, Action> RouteMainActionsDict = new Dictionary<String, Action>
		{
			{ "ToScannedCurrentVisit", () => ScanningSim.ToScannedCurrentVisit() },
			{ "SelectCamUI", () => CamDiagnostics.SelectCamUI() }
		};

		/// <summary>
		/// Opens a second dialog on the currently active activity. Choosing VolDown or VolUp stores
		/// both the delegate and its name, and persists the name under "Down" or "Up".
		/// </summary>
		private static void SetShortCut(Action action, string methodName)
		{
			var actionOptions = new Dictionary<String, Action>
				{
					{ "VolDown", () => { VolDownAction = (action, methodName); StoreToPref("Down", methodName); } },
					{ "VolUp", () => { VolUpAction = (action, methodName); StoreToPref("Up", methodName); } },
					{ "Cancel", () => { } }
				};

				ShowDialog(Utils.GetActiveActivity(), actionOptions, ("Stub data action",
					$"Down: {VolDownAction?.actionName} \nUp: {VolUpAction?.actionName} \nSelect shortcut"));
		}

		/// <summary>
		/// Commit writes the preference synchronously, and the same preference file is read back by
		/// LoadShortcutsFromPrefs.
		/// </summary>
		private static void StoreToPref(string pref, string methodName)
		{
			var prefrence = Android.App.Application.Context.GetSharedPreferences("Brarolix", FileCreationMode.Private);
			var edit = prefrence.Edit();
			edit.PutString(pref, methodName);
			edit.Commit();
		}

		/// <summary>
		/// Rebuilds each binding from its stored name. A missing preference leaves the current
		/// binding as it is.
		/// </summary>
		public static void LoadShortcutsFromPrefs()
		{
			if (Android.App.Application.Context.GetSharedPreferences("Brarolix", FileCreationMode.Private) is ISharedPreferences pref)
			{
				var downVolShortcutMethodName = pref.GetString("Down", null);
				var upVolShortcutMethodName = pref.GetString("Up", null);
				if (downVolShortcutMethodName != null)
				{
					// The name lookup runs inside the lambda, so an unknown stored name throws
					// only when the shortcut fires, not while loading. The ?. does not guard
					// against a missing key, because the indexer throws first.
					VolDownAction = ((Action)(()=>RouteMainActionsDict[downVolShortcutMethodName]?.Invoke()), downVolShortcutMethodName);
				}
				if (upVolShortcutMethodName != null)
				{
					VolUpAction = ((Action)(()=>RouteMainActionsDict[upVolShortcutMethodName]?.Invoke()), upVolShortcutMethodName);
				}
			}
		}

		private static void ReceiveTestsUI(Activity act, StubDataManager sdm)
		{
		}

		private static void StubClearFailingVisit(Activity act, StubDataManager sdm)
		{
			// Clearing to null means no visit is marked as failing.
			StubFailingVisitID = null;
		}

		/// <summary>
		/// Id of the visit chosen in SelectVisitForFailingVisit; null when none is chosen.
		/// </summary>
		public static int? StubFailingVisitID = null;

		/// <summary>
		/// First step of a two-dialog flow: route names are shown, and the selected route's
		/// identity is passed on to SelectVisitForFailingVisit.
		/// </summary>
		private static void StubSetFailingVisit(Activity act, StubDataManager sdm)
		{
			// Get all of the route identity - names
			// Get the visit identity - names
			// Store of the visit's id (for stub on purpose)
			var dbMngr = DatabaseManager.GetDatabaseManager();

			var routes = dbMngr.AllRoutes().Select(r => new Tuple<String, String>(r.RouteName, r.RouteIdentity)).ToList();

			var dlg = new SelectDialog<String>(
				"Failing Visit Stub",
				"Select route for failing visit",
				(s, o) => {
					var id = ((String) o);
					SelectVisitForFailingVisit(act, dbMngr, id);
				},
				(s, e) => { },
				routes.Select(t => t.Item1).ToList(),
				routes.Select(t => t.Item2).ToList(),
				act);
			dlg.Show();
		}

		private static void SelectVisitForFailingVisit(Activity act, IDatabaseManager dbMngr, string routeIdentity)
		{
			// Place names become the labels and visit ids the values, so the click handler
			// receives the nullable visit id.
			var visits = dbMngr.GetRoute(routeIdentity).Visits.Select(v => new Tuple<String, int?>(v.PlaceName, v.VisitId));

			var dlg = new SelectDialog<int?>(
				"Failing Visit Stub",
				"Select route for failing visit",
				(s, o) => {
					StubFailingVisitID = ((int?) o);
					},
				(s, e) => { },
				visits.Select(t => t.Item1).ToList(),
				visits.Select(t => t.Item2).ToList(),
				act);
			dlg.Show();
		}

		public static void DoPreForgetActions()
		{
		}

		private static void PollDelay(Activity act, StubDataManager sdm)
		{
			// Only switches the messaging stub mode; it does not wait or poll itself.
			MessagingMngr.Stub.StubMode = MessagingMngr.Stub.Mode.SecondPollDelay;
		}

		public static void StubMessagesUI(Activity act, StubDataManager sdm)
		{
		}


		private static void Msgs4Route(Activity act, StubDataManager sdm)
		{
			// Route names are the labels and route identities the values that are passed to
			// CreateMsg4Route.
			List<Tuple<string, string>> routes = sdm.mDb.AllRoutes().Select(r => new Tuple<string, string>(r.RouteName, r.RouteIdentity)).ToList();
			var msgRouteSelDlg = new SelectDialog<String>(
				"Add msg 2 route",
				"Select route",
				(s, o) => { MessagingMngr.Stub.CreateMsg4Route((string) o); },
				(s, e) => { },
				routes.Select(t => t.Item1).ToList(),
				routes.Select(t => t.Item2).ToList(),
				act);

			msgRouteSelDlg.Show();
		}

		private static void GenStubNew(Activity act, StubDataManager sdm)
		{
			// Old messages are removed first so that freshly generated stub data is not mixed with
			// earlier messages.
			DeleteAllMsgs(act, sdm);

			MessagingMngr.Stub.GenerateStubData();
			MessagingMngr.Stub.StubMode = MessagingMngr.Stub.Mode.ModMsgs2;
			StubMessagesUI(act, sdm);
		}

		/// <summary>
		/// Clears messages in three places: the stub list, the messaging manager's in-memory list
		/// and the database.
		/// </summary>
		private static void DeleteAllMsgs(Activity act, StubDataManager sdm)
		{
			MessagingMngr.Stub.StubMsgs.Clear();
			MessagingMngr.Instance.Messages.Clear();
			var dbManager = DatabaseManager.GetDatabaseManager();
			var msgs = dbManager.LoadMessages();
			dbManager.RemoveMessages(msgs);
		}

		private static void ShowData(Activity act, StubDataManager sdm)
		{
		}

		// Try to show messages in some way
		public static void ShowAllMsgs()
		{
			PrintMngrMsgs();

			PrintDbMsgs();

			PrintStubMsgs();
		}

		private static void PrintStubMsgs()
		{
			MessagingMngr.Debug.Print(MessagingMngr.Stub.StubMsgs, "PrintStubMsgs");
		}

		private static void PrintDbMsgs()
		{
			var dbManager = DatabaseManager.GetDatabaseManager();
			dbManager.LoadMessages();
			var dbMsgs = dbManager.GetMessages();
			foreach (var msg in dbMsgs)
			{
				if (msg.Target?.RouteIds != null)
				{
					foreach (var routeIdent in msg.Target.RouteIds)
					{
					}
				}
			}
		}

		private static void PrintMngrMsgs()
		{
			// here printing messages from the mngr to make sure data is there
			MessagingMngr.Debug.Print(MessagingMngr.Instance.Messages, "PrintMngrMsgs");
		}

		private static void SetMessageStubMode(Activity act, StubDataManager sdm)
		{
		}

		private static void ReceiveCancelUI(Activity act, StubDataManager sdm, Action afterAction = null)
		{
		}

		/// <summary>
		/// Simulates a cancelled route: it queues a poll result for the route, sets Cancel on the
		/// caller's object in place and queues that same object as a get-route result.
		/// </summary>
		private void ReceiveCancel(JsonRoute r)
		{
			ReceiveRouteTest = true;
			AddSimulatedRoutePollResult(r.RouteIdentity, r.RouteName);
			r.Cancel = true;
			AddSimulatedGetRouteResult(r);
		}

		private static void CollectJsonsUI(Activity act)
		{
			// The dictionary keys double as dialog labels; DumpJsons empties Jsons after walking
			// it.
			var actionsDict = new Dictionary<String, Action>()
			{
				{"CollectOn", () => CollectJsons = true},
				{"CollectOff", () => CollectJsons = false},
				{"DumpJsons", () =>
				{
					foreach (var json in Jsons)
					{
					}
					Jsons.Clear();
				}},
				{"DisplayJsons", ()=>ShowCollectedJsons(act)}
			};
			var selDlg = new SelectDialog<String>(
				"Stub data action",
				$"Select action (collecting on{CollectJsons})",
				(s, o) => actionsDict[((String) o)].Invoke(),
				(s, e) => { },
				actionsDict.Keys.ToList(),
				actionsDict.Keys.ToList(),
				act);
			selDlg.Show();
		}

		private static void ShowCollectedJsons(Activity act)
		{
			var txtFrag = new TextContentFragment();
			// The collected strings are joined with "|\n", so each JSON starts on its own line
			// after a bar.
			txtFrag.Text = String.Join("|\n", Jsons);
			txtFrag.Title = "Jsons dump";
			txtFrag.StartText = "";
			// act must be a FragmentActivity, or this cast throws InvalidCastException.
			var trans = ((AndroidX.Fragment.App.FragmentActivity)act).SupportFragmentManager.BeginTransaction();
			txtFrag.Show(trans, "textContentFragment");
		}



		/// <summary>
		/// Adds the string only while CollectJsons is on, so the list grows only between CollectOn
		/// and CollectOff.
		/// </summary>
		public static void CheckCollectJsons(string json)
		{
			if (CollectJsons)
			{
				Jsons.Add(json);
			}
		}

		// only to test things
		private void RouteToJson(Activity act)
		{
			List<Tuple<string, string>> routes = mDb.AllRoutes().Select(r => new Tuple<string, string>(r.RouteName, r.RouteIdentity)).ToList();
			var msgRouteSelDlg = new SelectDialog<String>(
				"Select",
				"Select route",
				(s, o) =>
				{
					var ident = ((string) o);
					ToJson(ident);
				},
				(s, e) => { },
				routes.Select(t => t.Item1).ToList(),
				routes.Select(t => t.Item2).ToList(),
				act);

			msgRouteSelDlg.Show();
		}

		private void ToJson(string routeIdentity)
		{
			// FirstOrDefault returns null for an unknown identity, and that null is passed to
			// CreateJsonRoute.
			RealmRoute rr = mDb.AllRoutes().FirstOrDefault(r => r.RouteIdentity == routeIdentity);
			var dataParser = new DataParser();
			var jsonString = JsonConvert.SerializeObject(dataParser.CreateJsonRoute(rr));
		}

		/// <summary>
		/// The exception is thrown on a thread-pool task that is not awaited, so it is stored in
		/// the Task rather than reaching the caller. The lock is released as the exception leaves
		/// the lock block.
		/// </summary>
		private void Test(Activity act)
		{
			Task.Run(async () =>
			{
				await Task.Delay(10);
				lock (testLock)
				{
					throw new Exception("Testing async Excep");
				}
			});
		}

		private void RunUsual(Activity act)
		{
		}

		/// <summary>
		/// Counts only packages that have both needs set and sets every other one of them, the 1st,
		/// 3rd and so on, to PickNeed 1 and DropNeed 1. With four qualifying packages, the first
		/// and third are changed.
		/// </summary>
		private void NeedParamStubData(JsonRoute jr)
		{
			int i = 0;

			jr.VisitPairs.ForEach(vp =>
			{
				vp.planPkgs.ForEach(pp =>
				{
					if (pp.PickNeed != null && pp.DropNeed != null)
					{
						if (i % 2 == 0)
						{
							pp.PickNeed = 1;
							pp.DropNeed = 1;
						}

						i++;
					}
				});
			});
		}

		public void AddBarCodesToSelectedRoute(Activity act)
		{
			// Get all routes
			List<RealmRoute> routes = mDb.GetAllRoutes().ToList();
			List<String> routeNames = routes.Select(r => r.RouteName).ToList();

			// The dialog values are the RealmRoute objects themselves, so the click handler
			// receives the selected route directly.
			dlg = new SelectDialog<RealmRoute>(
				"Select route",
				"Add routes to selected",
				(s, o) =>
				{
					var selected = (RealmRoute)o;
					AddPackageIdentities(mDb, selected);
				},
				(s, e) => { },
				routeNames,
				routes,
				act);

			dlg.Show();
		}

		/// <summary>
		/// Copies the route's Specified-pattern properties except the listed ones. Name and
		/// identity are copied only when specified, with the prefix added, so prefix "T_" and
		/// identity "002" give "T_002".
		/// </summary>
		private JsonRoute CopyJsonRouteWithName(JsonRoute jr1, string prefix)
		{
			JsonRoute route = new JsonRoute();

			CopySpecifieds(ref route, ref jr1, new string[] { "Visits", "RouteIdentity", "RouteName" });

			route.RouteNameSpecified = jr1.RouteNameSpecified;
			if (jr1.RouteNameSpecified)
			{
				route.RouteName = prefix + jr1.RouteName;
			}

			route.RouteIdentitySpecified = jr1.RouteIdentitySpecified;
			if (jr1.RouteIdentitySpecified)
			{
				route.RouteIdentity = prefix + jr1.RouteIdentity;
			}

			if (jr1.VisitsSpecified)
			{
				List<PropertyInfo> visitProps =
					jr1.Visits.ElementAt(0).GetType().GetProperties().Select(p => p).ToList();

				var specifieds = visitProps.Where(p => p.Name.EndsWith("Specified")).ToList();
				// Strips "Specified" to get base names. For properties PlaceName,
				// PlaceNameSpecified and DBGuidId, specifiedNames is [PlaceName] and nonSpecifieds
				// is [PlaceNameSpecified, DBGuidId].
				var specifiedNames = specifieds.Select(p => p.Name.Substring(0, p.Name.Length - "Specified".Length)).ToList();
				var nonSpecifieds = visitProps.Where(p => !specifiedNames.Contains(p.Name)).ToList();

				string[] nonSpecObjectArray = nonSpecifieds.Select(n => n.Name).ToArray();
				string[] skipList = new string[] { "Exceptions", "PlannedPackages" };

				foreach (string nonSpecName in nonSpecObjectArray)
				{
					skipList.Append(nonSpecName);
				}

				jr1.Visits.ForEach(v =>
				{
					JsonVisit visit = new JsonVisit();

					CopySpecifieds(ref visit, ref v, skipList);

					CopyNonSpecs(ref visit, ref v, nonSpecifieds);
				});
			}

			return route;
		}

		/// <summary>
		/// Shallow copy: reference-typed values end up shared between origin and dest.
		/// </summary>
		private void CopyNonSpecs<T>(ref T dest, ref T origin, List<PropertyInfo> props)
		{
			foreach (var prop in props)
			{
				prop.SetValue(dest, prop.GetValue(origin));
			}
		}

		/// <summary>
		/// For each "XSpecified" property not in skipList, copies the flag, and the value of X when
		/// the flag is true. Skip entries are compared with the full property name, including the
		/// "Specified" suffix.
		/// </summary>
		private void CopySpecifieds<T>(ref T dest, ref T origin, string[] skipList)
		{
			var specifiedProps = origin.GetType().GetProperties().Where(p => p.Name.EndsWith("Specified")).ToList();
			var filteredSpecifieds = specifiedProps.Where(p => p.Name.EndsWith("Specified")
			                                                   && !skipList.Contains(p.Name)).ToList();

			foreach (var actualProp in filteredSpecifieds)
			{
				SetObjectPropIfSpecified(ref dest, ref origin, actualProp.Name.Substring(0, actualProp.Name.Length - "Specified".Length));
			}
		}

		private void SetObjectPropIfSpecified<T>(ref T dest, ref T origin, string propName)
		{
			// Throws NullReferenceException if no such property exists, and the cast requires a
			// non-nullable bool flag.
			var specProp = origin.GetType().GetProperty(propName + "Specified");
			bool isSpeced = (bool)specProp.GetValue(origin);
			specProp.SetValue(dest, isSpeced);
			if (isSpeced)
			{
				var actualProp = origin.GetType().GetProperty(propName);
				actualProp.SetValue(dest, actualProp.GetValue(origin));
			}
		}

		/// <summary>
		/// Writes the route to the console, then each visit and then each visit's packages. The
		/// Visits and Packages collections are excluded from the property dump and printed item by
		/// item instead.
		/// </summary>
		private void PrintOutRouteData(RealmRoute rr)
		{
			Output($"\n\nRoute data:", true);
			PrintProps(rr, "Visits");

			Output("", true);
			Output("Route visits:", true);
			Output("Count: " + rr.Visits.Count().ToString(), true);
			foreach (var visit in rr.Visits)
			{
				PrintProps(visit, "Packages");

				Output("", true);
				Output("Visit packages:", true);
				Output("Count: " + visit.Packages.Count().ToString(), true);
				foreach (var pkg in visit.Packages)
				{
					PrintProps(pkg);
				}
			}
		}

		/// <summary>
		/// filter removes one property by exact name. Each property prints as a name line and a
		/// value line followed by two empty lines, because Output("", true) writes a blank line and
		/// then an empty string.
		/// </summary>
		private void PrintProps(object obj, string filter = null)
		{
			var props = obj.GetType().GetProperties();
			props = (filter == null) ? props : props.Where(p => p.Name != filter).ToArray();

			foreach (var prop in props)
			{
				Output(prop.Name + ":", false);

				var val = prop.GetValue(obj);
				var valOut = val != null ? val.ToString() : "null";

				Output(valOut, false);
				Output("", true);
			}
		}

		/// <summary>
		/// Prints the given properties as name and value lines with no blank separators.
		/// </summary>
		private void PrintProps(PropertyInfo[] pInfos, object obj, string filter = null)
		{
			foreach (var prop in pInfos)
			{
				Output(prop.Name + ":", false);

				var val = prop.GetValue(obj);
				var valOut = val != null ? val.ToString() : "null";

				Output(valOut, false);
			}
		}

		/// <summary>
		/// With lineFeed, the blank line comes before the text, not after it.
		/// </summary>
		private void Output(string output, bool lineFeed = false)
		{
			if (lineFeed)
				Console.WriteLine();

			
			Console.WriteLine(output);
		}

		private void FindPackageIdentities(IDatabaseManager dm, List<RealmRoute> rrs)
		{
			foreach (RealmRoute rr in rrs)
			{
				foreach (RealmVisit visit in rr.Visits)
				{
					foreach (RealmPlannedPackage pkg in visit.Packages)
					{
						if (pkg.PackageIdentity != null)
						{
							Console.WriteLine(pkg.PackageIdentity);
						}
					}
				}
			}
		}

		private void AddPackageIdentities(IDatabaseManager dm, RealmRoute rr)
		{
			PrintOutRouteData(rr);
			// One dummy barcode is generated per package across all visits.
			int packageCount = CountPackages(rr);
			List<string> barcodes = GenDummyBarCodes(packageCount);
			((IDatabaseBarcodeGen)dm).SetDummyPackageIdentitiesToRoutes(rr, barcodes);
		}

		private int CountPackages(RealmRoute rr)
		{
			// Returns 0 for a missing or empty visit list; visits with a null Packages list are
			// skipped in the sum.
			if (rr.Visits == null || rr.Visits.Count == 0)
				return 0;

			return rr.Visits.Where(v => v.Packages != null).Select(v => v.Packages.Count).ToList().Sum();
		}

		private int CountPackages(JsonRoute jr)
		{
			if (jr.Visits == null || jr.Visits.Count == 0)
				return 0;

			return jr.Visits.Where(v => v.Packages != null).Select(v => v.Packages.Count).ToList().Sum();
		}

		/// <summary>
		/// The Task strings must match exactly, so a null packageTask counts the packages whose
		/// Task is null.
		/// </summary>
		private int PackageCountWithTask(JsonRoute jr, string packageTask)
		{
			int count = 0;
			foreach (var v in jr.Visits)
			{
				if (v.Packages != null)
				{
					count += v.Packages.Where(pp => pp.Task == packageTask).ToList().Count;
				}
			}
			return count;
		}

		/// <summary>
		/// Unlike PackageCountWithTask, this has no null check, so a visit with a null Packages
		/// list throws.
		/// </summary>
		private List<JsonPlannedPackage> GetPackagesByTask(JsonRoute jr, string packageTask)
		{
			List<JsonPlannedPackage> packages = new List<JsonPlannedPackage>();
			jr.Visits.ForEach(v =>
			{
				packages.AddRange(v.Packages.Where(pp => pp.Task == packageTask));
			});

			return packages;
		}

		/// <summary>
		/// Builds codes of "01", the index padded to 14 digits, and "TEC-IT"; index 7 gives
		/// "0100000000000007TEC-IT". A count of 0 gives an empty list. Numbering restarts at 0 on
		/// every call, so codes are unique only within one call.
		/// </summary>
		private List<string> GenDummyBarCodes(int count)
		{
			List<int> numbers = Enumerable.Range(0, count).ToList();
			var start = "01";
			var end = "TEC-IT";

			return numbers.Select(i => start + i.ToString().PadLeft(14, '0') + end).ToList();
		}

		private List<JsonVisit> CreateJsonVisits(IList<RealmVisit> visits)
		{
			return visits.Select(v => CreateJsonVisit(v)).ToList();
		}

		/// <summary>
		/// Copies each non-null visit field into a new JsonVisit. Coordinates are copied only when
		/// both latitude and longitude exist. rVisit.Packages must not be null.
		/// </summary>
		public JsonVisit CreateJsonVisit(RealmVisit rVisit)
		{
			var jv = new JsonVisit();

			jv.DBGuidId = rVisit.ID;

			if (rVisit.VisitId != null)
			{
				jv.VisitId = rVisit.VisitId;
			}

			if (rVisit.PlaceId != null)
			{
				jv.PlaceId = rVisit.PlaceId;
			}

			if (rVisit.PlaceName != null)
			{
				jv.PlaceName = rVisit.PlaceName;
			}

			if (rVisit.Address != null)
			{
				jv.Address = rVisit.Address;
			}

			if (rVisit.PostalCode != null)
			{
				jv.PostalCode = rVisit.PostalCode;
			}

			if (rVisit.Town != null)
			{
				jv.Town = rVisit.Town;
			}

			if (rVisit.CustomerName != null)
			{
				jv.CustomerName = rVisit.CustomerName;
			}

			if (rVisit.Latitude != null)
			{
				if (rVisit.Longitude != null)
				{
					jv.Wgs84 = new JsonWgs84();
					jv.Wgs84.Latitude = rVisit.Latitude;
					jv.Wgs84.Longitude = rVisit.Longitude;
				}
			}

			if (rVisit.PlannedArrivalDT != null)
			{
				jv.PlannedArrivalDT = rVisit.PlannedArrivalDT;
			}

			if (rVisit.PlannedDepartureDT != null)
			{
				jv.PlannedDepartureDT = rVisit.PlannedDepartureDT;
			}

			if (rVisit.Info != null)
			{
				jv.Info = rVisit.Info;
			}

			if (rVisit.DeliveryDescription != null)
			{
				jv.DeliveryDescription = rVisit.DeliveryDescription;
			}

			if (rVisit.IsHazMat != null)
			{
				jv.IsHazMat = rVisit.IsHazMat;
			}

			if (rVisit.RequiresSignature != null)
			{
				jv.RequiresSignature = rVisit.RequiresSignature;
			}

			if (rVisit.OrderEarliestDT != null)
			{
				jv.OrderEarliestDT = rVisit.OrderEarliestDT;
			}

			if (rVisit.OrderLatestDT != null)
			{
				jv.OrderLatestDT = rVisit.OrderLatestDT;
			}

			// The time frame is set only when neither bound parses as a date-only form. An
			// earliest time of 08:00 and a latest of 16:30 give "08:00 - 16:30".
			if (jv.OrderEarliestDT != null && jv.OrderLatestDT != null)
			{
				var (enumDtEarly, earliest) = ParseDateTimeFormat(jv.OrderEarliestDT);
				var (enumDtLate, latest) = ParseDateTimeFormat(jv.OrderLatestDT);

				if (enumDtEarly != DateTimeForm.Date && enumDtLate != DateTimeForm.Date)
				{
					jv.TimeFrame = earliest?.ToString("HH:mm") + " - " + latest?.ToString("HH:mm");
				}
			}

			if (rVisit.Arrived != null && rVisit.Arrived != null)
			{
				jv.Arrived = new JsonTimedEvent();
				jv.Arrived.DT = rVisit.Arrived;
			}

			if (rVisit.Departed != null && rVisit.Departed != null)
			{
				jv.Departed = new JsonTimedEvent();
				jv.Departed.DT = rVisit.Departed;
			}

			// The enum's default value supplies the target type. A null or unrecognised
			// ActionEvent string makes Enum.Parse throw.
			jv.ActionEvent = (ActionEvent)Enum.Parse(jv.ActionEvent.GetType(), rVisit.ActionEvent);

			jv.Packages = rVisit.Packages.Select(pack => CreateJsonPackage(pack)).ToList();

			return jv;
		}

		private JsonPlannedPackage CreateJsonPackage(RealmPlannedPackage package)
		{
			JsonPlannedPackage planned = new JsonPlannedPackage();

			if (package.CargoName != null)
			{
				planned.CargoName = package.CargoName;
			}

			if (package.AllAttachedPackages != null)
			{
				planned.AllAttachedPackages = package.AllAttachedPackages;
			}

			if (package.DeliveryDataChanged != null)
			{
				planned.DeliveryDataChanged = package.DeliveryDataChanged;
			}

			if (package.Task != null)
			{
				planned.Task = package.Task;
			}

			if (package.PackageIdentity != null)
			{
				planned.PackageIdentity = package.PackageIdentity;
			}

			// These three flags are copied without a null check, unlike the fields above.
			planned.Scanned = package.Scanned;
			planned.UnloadScanned = package.UnloadScanned;
			planned.RemovedUnitLoad = package.RemovedUnitLoad;

			if (package.JsonImages != null)
			{
				// JsonImages holds the image list as JSON text, and malformed text makes
				// DeserializeObject throw.
				planned.Images = JsonConvert.DeserializeObject<List<RequestModelPackageStatus.Image>>(package.JsonImages);
			}

			planned.PickNeed = package.PickNeed;
			planned.DropNeed = package.DropNeed;

			return planned;
		}

		/// <summary>
		/// Writes every system time zone's names to the console and returns default(DateTime),
		/// which is DateTime.MinValue.
		/// </summary>
		public DateTime GetEastEurDateTime()
		{
			foreach (var item in TimeZoneInfo.GetSystemTimeZones())
			{
				Console.WriteLine($"{item.StandardName} {item.DisplayName} {item.DaylightName}");
			}

			var localTime = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

			return default;
		}

		internal void PackagesAndCodesDiagnosis()
		{
			foreach (var rMessage in mDb.GetMessages())
			{
			}
		}

		internal void RealmRoutesToJson(List<RealmRoute> routes)
		{
			DataParser parser = new DataParser();
			// Serializes each route through DataParser.CreateJsonRoute, as ToJson does for a
			// single route.
			var routesAsJsonStrings = routes.Select(rr => JsonConvert.SerializeObject(parser.CreateJsonRoute(rr))).ToList();

			foreach (var item in routesAsJsonStrings)
			{
			}

			// Logs each route's identity and the identities of its visit-pair packages, then each
			// route's JSON, with a line of '=' separating the blocks.
			foreach (var r in routes)
			{
				Log.Info("Brarolix", "==============================");
				Log.Info("Brarolix", r.RouteIdentity);
				foreach (var pp in r.VisitPairs.SelectMany(vp => vp.planPkgs))
				{
					if (pp.PackageIdentity != null)
					{
						Log.Info("Brarolix", pp.PackageIdentity);
					}
				}
			}

			foreach (var item in routesAsJsonStrings)
			{
				Log.Info("Brarolix", "==============================");
				Log.Info("Brarolix", item);
			}
		}

		internal string JsonRouteStringFromSelectedRoute(SelectedRouteFragment selectedRouteFrag)
		{
			// Serializes the in-memory selected route as it currently stands, including any
			// injected barcodes.
			return JsonConvert.SerializeObject(selectedRouteFrag.SelectedRoute);
		}

		/// <summary>
		/// Generates one code per package but uses codes only for packages that have no identity,
		/// in order, so the index never passes the list's end. With three packages where the second
		/// already has an identity, the first gets the code ending 00 and the third the code ending
		/// 01.
		/// </summary>
		internal void InjectBarcodesToJsonRoute(SelectedRouteFragment selectedRouteFrag)
		{
			JsonRoute route = selectedRouteFrag.SelectedRoute;
			List<JsonPlannedPackage> pkgs = route.VisitPairs.SelectMany(vp => vp.planPkgs).ToList();
			List<String> barCodes = GenDummyBarCodes(pkgs.Count);

			int idx = 0;
			foreach (var pkg in pkgs)
			{
				if (pkg.PackageIdentity == null)
				{
					pkg.PackageIdentity = barCodes[idx];
					idx++;
				}
			}
			// The same route object is assigned back through the fragment's setter.
			selectedRouteFrag.SelectedRoute = route;			
		}

		private void ReceiveReset(Activity act)
		{
			// Deletes the routes with the three listed identities from the database.
			new List<string> { "0404190076", "0404190063", "0404190080" }.ForEach(s => mDb.RemoveRouteFromDatabase(s));
		}

		private void ReceiveSim(Activity act)
		{
		}

		/// <summary>
		/// Choosing yes turns the mode on and no turns it off, whatever the current state shown in
		/// the text.
		/// </summary>
		private static void ConfigureSim(Activity act)
		{
			var state = StubSimMode ? "on" : "off";
			var yesNoDlg = new YesNoDialog(
				"Configure stub sim",
				"StubSim is " + state + ". Turn/keep it on?",
				(senderAlert, args) => { StubSimMode = true; },
				(senderAlert, args) => { StubSimMode = false; },
				act);
			yesNoDlg.Show();
		}

		/// <summary>
		/// Static switch toggled through SetVisit400's yes/no dialog.
		/// </summary>
		public static bool Visit400Mode { get; set; }

		private void SetVisit400(Activity act)
		{
			var state = Visit400Mode ? "on" : "off";
			var yesNoDlg = new YesNoDialog(
				"Configure visit400 sim",
				"Visit400Mode is " + state + ". Turn/keep it on?",
				(senderAlert, args) => { Visit400Mode = true; },
				(senderAlert, args) => { Visit400Mode = false; },
				act);
			yesNoDlg.Show();
		}

		/// <summary>
		/// Adds five route prints that share one timestamp. Each unit-load code is "LPKY" plus a
		/// random number from 10000000 to 99999998, since Next excludes its upper bound, so codes
		/// can repeat.
		/// </summary>
		private void AddConstantRoutePrints(List<TrmUnitLoadMngr.UnitLoadPrint> lst)
		{
			var rnd = new Random();
			var dt = DateTime.Now;
			lst.AddRange(Enumerable.Range(0, 5).Select(i => new TrmUnitLoadMngr.UnitLoadRoutePrint
			{
				PrintingDateTime = dt,
				UnitLoadCode = "LPKY" + rnd.Next(10000000, 99999999).ToString(),
				ConstantRouteName = "Reitin nimi " + i.ToString(),
				DeliveryRouteTerminal = new JsonPlace { Name = "Jakelureitin terminaali " + i.ToString() }
			}).ToList());
		}

		/// <summary>
		/// Returns a code in the same "LPKY" plus eight-digit form that the print stubs use.
		/// </summary>
		internal string CreateStubUnitLoad()
		{
			var rnd = new Random();
			return "LPKY" + rnd.Next(10000000, 99999999).ToString();
		}

		/// <summary>
		/// Adds four terminal prints with one shared timestamp and random "LPKY" codes, as in
		/// AddConstantRoutePrints.
		/// </summary>
		private void AddTerminalPrints(List<TrmUnitLoadMngr.UnitLoadPrint> lst)
		{
			var rnd = new Random();
			var dt = DateTime.Now;
			lst.AddRange(Enumerable.Range(0, 4).Select(i => new TrmUnitLoadMngr.UnitLoadTerminalPrint
			{
				PrintingDateTime = dt,
				UnitLoadCode = "LPKY" + rnd.Next(10000000, 99999999).ToString(),
				Terminal = new JsonPlace { Name = "Terminaalin nimi " + i.ToString() }
			}).ToList());
		}

		public static void CheckStubPollActions(ListOfRoutes listOfRoutes)
		{
		}

		public static void AddSimulatedRoutePollResult(string routeIdent, string routeName)
		{
			// The queued route carries only an identity and a name.
			Route simulatedRoute = new Route{RouteIdent = routeIdent, RouteName = routeName};
			PollRouteInjects.Add(simulatedRoute);
		}

		// if before wizard actions -> skip
		public static bool CheckShouldSkipPollAckActions(ListOfRoutes pollResult)
		{
			return false;
		}

		public static void CheckPollAckActions(ListOfRoutes listOfRoutes)
		{
		}

		// If before get routes actions -> skip
		public static bool CheckShouldSkipGetRoutesActions(ListOfRoutes listOfRoutes)
		{

			return false;
		}

		/// <summary>
		/// Creates an empty response and an empty task-info dictionary, lets
		/// CheckStubGetRoutesActions fill them and returns both as a pair.
		/// </summary>
		public static (FetchRoutesVPResponse, Dictionary<String, Object>) GenStubGetRoutesResponse()
		{
			var routeVPResp = new FetchRoutesVPResponse();
			var getRoutesTaskInfo = new Dictionary<String, Object>();

			CheckStubGetRoutesActions(routeVPResp, getRoutesTaskInfo);

			return (routeVPResp, getRoutesTaskInfo);
		}

		public static void CheckStubGetRoutesActions(FetchRoutesVPResponse routesVPResponse, Dictionary<String, Object> getRoutesTask)
		{
		}

		public List<IdNameTypePair> GetIdNamePairByType(string type)
		{
			// Exact, case-sensitive match on Type; "DeliveryType" returns four entries, and an
			// unknown type returns an empty list.
			return idNameTypePairs.Where(pair => pair.Type == type).ToList();
		}

		/// <summary>
		/// Routes queued by AddSimulatedGetRouteResult, for example by ReceiveCancel.
		/// </summary>
		private static List<JsonRoute> GetRouteInjects { get; set; } = new List<JsonRoute>();

		private static void AddSimulatedGetRouteResult(JsonRoute jsonRoute)
		{
			GetRouteInjects.Add(jsonRoute);
		}

		/// <summary>
		/// Returns a response with an empty EnoughExceptions list; the request is not read.
		/// </summary>
		internal static RouteVisitResponse CreateRouteVisitResponse(RouteVisitRequest routeVisitRequest)
		{
			RouteVisitResponse response = new RouteVisitResponse();
			response.EnoughExceptions = new List<EnoughException>();

			return response;
		}
	}
}
