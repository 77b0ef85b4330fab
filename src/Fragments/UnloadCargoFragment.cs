/*
 * Runs the unload step of a drop visit. It lists the visit's planned and unplanned packages, scans
 * barcodes through ScanningManager with results routed through a ScannResultManager bound to this
 * fragment, and records exceptions and customer signatures. On Done it checks rejects, unfinished
 * paired load visits, whether a signature is required and which scans remain, then confirms the
 * unload and sends the place-visited request. SetPackages or the VisitsAndPackages setter must run
 * before OnCreateView, because GetAllPkgs copies the static mPackages list and the exception
 * lookups read mSelectedPackage. Static state (mPackages, Current, Paused, UnloadDoneButtonMode)
 * is shared by every instance.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.DataModels;
using CalvaTo.Managers;
using CalvaTo.MLKit;
using CalvaTo.NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Activity = Android.App.Activity;
using Exception = System.Exception;
using FragmentTransaction = AndroidX.Fragment.App.FragmentTransaction;

namespace CalvaTo.Fragments
{
	/// <summary>
	/// The fragment passes itself to the ScannResultManager created in InitScanning. That manager
	/// receives it as an IScannResultUser, so the scan-outcome members near the end of the class
	/// are reachable from it.
	/// </summary>
	public class UnloadCargoFragment : ExceptionFragmentBase, IScannResultUser
	{
		private AppCompatLogger applogger = new AppCompatLogger();


		private Button mButtonScan;
		private View mSpaceView;
		private View mSpaceView2;
		private System.Timers.Timer autofocusTimer;
		private Toast invalidBarCodeTypeToast;
		/// <summary>
		/// When set to ReturnToSign, the Done button opens the signature activity instead of
		/// running the unload checks. The value is static, so it persists across instances until
		/// something resets it.
		/// </summary>
		public static DoneButtonMode UnloadDoneButtonMode { get; set; }
		/// <summary>
		/// Packages of the visit, assigned by SetPackages or the VisitsAndPackages setter and
		/// extended by SetUnplannedPackages. It is static, so a new instance sees the list of the
		/// previous one until it is reassigned.
		/// </summary>
		static List<JsonPlannedPackage> mPackages;
		private List<string> mBarCodeBuffer;
		private JsonVisit mLoadVisit;
		AndroidX.RecyclerView.Widget.RecyclerView.LayoutManager layoutManager;
		AndroidX.RecyclerView.Widget.RecyclerView recyclerView;
		private UnloadAdapter recyclerAdapter;
		internal UnloadAdapter RecyclerAdapter { get => recyclerAdapter; }
		/// <summary>
		/// Position handed to SelectedRouteFragment.AskToConfirmUnload when the unload is
		/// confirmed.
		/// </summary>
		private int returnPosition;
		private JsonRoute route;
		IDatabaseManager dbManager;

		private bool eventsSubscribed;
		private TextView tvScannTotals;
		private IMenuItem mMenuSign;
		private IMenuItem mOverFlow;

		/// <summary>
		/// Set in OnCreate, so it refers to the most recently created instance.
		/// </summary>
		public static UnloadCargoFragment Current;

		/// <summary>
		/// Built in OnCreate and passed to SetPreviousException both in OnCreateView and on every
		/// OnResume.
		/// </summary>
		private Func<JsonException, bool> productGroupComparison;



		public enum DoneButtonMode
		{
			Normal,
			ReturnToSign
		}

		private ScannResultManager mScanResHndlr;
		public ScannResultManager MScanResHndlr { get => mScanResHndlr; }



		public override void OnCreate(Bundle savedInstanceState)
		{
			mExceptionContext = ExceptionContext.FOR_ROUTE_VISIT | ExceptionContext.FOR_DROP;

			base.OnCreate(savedInstanceState);

			// Returns true only when every package in mSelectedPackage.Packages has a visit
			// exception with e's code. The loop breaks at the first package without one, which
			// leaves ex null. Example: packages A and B, with code X recorded only for A: the
			// check fails at B and the result is false. An empty package list or null Exceptions
			// also gives false.
			productGroupComparison = (JsonException e) =>
			{
				JsonException ex = null;
				if (Visit.Exceptions != null && mSelectedPackage.Packages != null)
				{
					foreach (JsonPlannedPackage pack in mSelectedPackage.Packages)
					{
						ex = Visit.Exceptions.FirstOrDefault(ex => ex.Code == e.Code && ex.PackageIdent == pack.PackageIdentity);
						if (ex == null)
						{
							break;
						}
					}
				}
				if (ex != null)
					return true;

				return false;
			};

			HasOptionsMenu = true;
			dbManager = DatabaseManager.GetDatabaseManager();
			// Exposes this instance through the static Current field.
			Current = this;
		}

		private bool mEnableOverFlow = false;

		/// <summary>
		/// Locks the exception form and turns Done into a back button. ButtonDone_ClickAsync
		/// handles the browsing case by calling OnBackPressed.
		/// </summary>
		protected override void SetBrowsingMode()
		{
			// disable exception screen editability
			mButtonRemoveException.Enabled = false;
			mExceptionsSpinner.Enabled = false;
			mExceptionInfo.Enabled = false;
			mButtonDone.Text = Activity.GetString(Resource.String.SelectedRouteFrag_BrowsingMode_Back);
			mButtonRemoveException.Visibility = ViewStates.Gone;
			mButtonRemoveExceptionDisab.Visibility = ViewStates.Visible;
		}

		/// <summary>
		/// Builds a new list each call, so callers can assign it to Visit.Packages without sharing
		/// mPackages itself. Unplanned packages from Visit.Packages are appended unless Contains
		/// already finds them. Example: mPackages [A, B] and Visit.Packages [B unplanned, C
		/// unplanned, D planned] give [A, B, C]. A null mPackages makes AddRange throw.
		/// </summary>
		private List<JsonPlannedPackage> GetAllPkgs()
		{
			List<JsonPlannedPackage> pkgs = new();
			pkgs.AddRange(mPackages);

			List<JsonPlannedPackage> unplanned = Visit.Packages?.Where(p => p.Unplanned).ToList();
			if (unplanned != null)
			{
				foreach (JsonPlannedPackage pk in unplanned)
				{
					if (!pkgs.Contains(pk))
					{
						pkgs.Add(pk);
					}
				}
			}

			return pkgs;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// The order matters here: tvScannTotals, recyclerAdapter and recyclerView are assigned
			// before InitScanning, because InitScanning calls Refresh, which writes the totals
			// text and repopulates the adapter.
			View view = inflater.Inflate(Resource.Layout.unload_cargo_layout, container, false);

			mButtonDone = view.FindViewById<Button>(Resource.Id.buttonDone);
			mButtonScan = view.FindViewById<Button>(Resource.Id.buttonScan);
			mSpaceView = view.FindViewById<View>(Resource.Id.unload_cargo_space);
			mSpaceView2 = view.FindViewById<View>(Resource.Id.unload_cargo_space2);

			mSpaceView.Visibility = ViewStates.Gone;
			mSpaceView2.Visibility = ViewStates.Visible;

			mButtonScan.Click += ButtonScan_Click;
			recyclerView = view.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.unloadList);

			layoutManager = new AndroidX.RecyclerView.Widget.LinearLayoutManager(Activity);
			recyclerView.SetLayoutManager(layoutManager);
			// The adapter starts with planned packages plus any unplanned packages already on the
			// visit.
			recyclerAdapter = new UnloadAdapter(UnitsScanFragment.ScanMode.Unload, GetAllPkgs(), Activity);
			
			recyclerView.SetAdapter(recyclerAdapter);
			tvScannTotals = view.FindViewById<TextView>(Resource.Id.unload_scanned_text_view);

			recyclerAdapter.ItemClick += RecyclerAdapter_ItemClick;

			((RoutesActivity)Activity).SupportActionBar.Title = Visit.PlaceName;
			mBarCodeBuffer = new();

			InitScanning();

			view.FindViewById<TextView>(Resource.Id.textViewCustomerAcknowledgementsReceived).Visibility = ViewStates.Gone;

			SetToolbarSignatureIconVisibility();

			// The lookup handed to the exception components only reports whether every selected
			// package already carries the given code, using Item1 of TryGetPreviousExceptionInfo.
			InitExceptionComponents(view, (string code) =>
			{
				return TryGetPreviousExceptionInfo(code).Item1;
			}, ExceptionContext.NONE);

			SetPreviousException(productGroupComparison);

			return view;
		}

		/// <summary>
		/// Code "0000" is skipped without touching the visit. For other codes, an acknowledgement
		/// is built from the signer and signature fields, and the exception is written through
		/// SelectedRouteFrag.UpdateExceptiontoVisit for mSelectedPackage. Each returned exception
		/// is then pushed into RouteScanNeed, so scan-need checks take it into account. Both paths
		/// return null.
		/// </summary>
		protected override List<JsonException> PutExceptionToVisit(SubException item)
		{
			if (item?.Code.Equals("0000") == true)
			{
				return null;
			}

			JsonCustomerAcknowledgement ack = new()
			{
				SignTime = Utils.GetDateNow(),
				SignerName = nameClarification,
				Signature = new()
				{
					ContentType = new JsonContentType { ContentType = contentType },
					Base64 = autographDataAsBase64String
				}
			};

			var task = GetTaskBasedOnFragment();
			var exceptionPkgs = SelectedRouteFrag.UpdateExceptiontoVisit(item.Code, task, mExceptionInfo.Text, mSelectedPackage, mIdent, imageUri, ack, true, false, ExContext.Place);

			if (exceptionPkgs != null)
			{
				foreach (var jsonException in exceptionPkgs)
				{
					RouteScanNeed.Instance.UpdateException(SelectedRouteFrag.SelectedVisit, jsonException);
				}
			}

			return null;
		}

		/// <summary>
		/// Called when the signature activity confirms. The acknowledgement is added to the visit
		/// in memory at once. Persisting is posted to the database manager's Handler, so it runs
		/// later on that handler's thread. The on-screen notice is refreshed immediately
		/// afterwards.
		/// </summary>
		private void SignatureActivity_OnOKButtonPressed((string nameClarification, string contentType, string autographDataAsBase64String, List<string> photoUris) args)
		{
			Visit.CustomerAcknowledgements.Add(new()
			{
				SignTime = Utils.GetDateNow(),
				SignerName = args.nameClarification,
				Signature = new()
				{
					ContentType = new JsonContentType { ContentType = args.contentType },
					Base64 = args.autographDataAsBase64String
				}
			});

			dbManager.Handler.Post(() =>
			{
				dbManager.SaveCustomerAcknowledgements(Visit);
			});

			ShowCustomerAcknowledgementsReceivedNotification();
		}

		private void HideSignatureIc()
		{
			var actBase = (RoutesActivity)Activity;
			actBase.ToolbarMenuItemOpenSignatureActivity?.SetVisible(false);
		}

		private void SetToolbarSignatureIconVisibility()
		{
			var actBase = (RoutesActivity)Activity;
		}

		/// <summary>
		/// The static SignMode and SignStats fields are set before the activity is shown. SignStats
		/// pairs the scanned planned-package count with the number of visit exceptions, using 0
		/// when Exceptions is null.
		/// </summary>
		public void OpenSignatureActivity()
		{
			SignatureActivity.SignMode = SignatureActivity.SignatureMode.Unload;
			SignatureActivity.SignStats = (GetScannedCount(), Visit.Exceptions?.Count ?? 0);
			SignatureActivity.ShowSignatureActivity(Activity, SignatureActivity_OnOKButtonPressed, null, null);
		}

		/// <summary>
		/// Counts planned packages (not Unplanned) with both CargoName and PackageIdentity set that
		/// are UnloadScanned.
		/// </summary>
		private int GetScannedCount()
		{
			int total = mPackages.Where(pp => pp.CargoName != null && pp.PackageIdentity != null && !pp.Unplanned).Count();
			int scanned = mPackages.Where(pp => pp.CargoName != null && pp.PackageIdentity != null && !pp.Unplanned && pp.UnloadScanned).Count();
			return scanned;
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			// Clearing the menu first prevents duplicate items when the menu is rebuilt.
			menu.Clear();
			inflater.Inflate(Resource.Menu.menu_scan_activity, menu);
			base.OnCreateOptionsMenu(menu, inflater);
			mMenuSign = menu.FindItem(Resource.Id.actionSignature);
			mOverFlow = menu.FindItem(Resource.Id.actionOverFlow);
			// CheckPPA runs before the visibility calls so mEnableOverFlow reflects the current
			// packages. In browsing mode both the signature item and the overflow item are hidden.
			CheckPPA();
			mMenuSign.SetVisible(!SelectedRouteFragment.BrowsingMode);
			mOverFlow.SetVisible(!SelectedRouteFragment.BrowsingMode && mEnableOverFlow);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Resource.Id.actionSignature:
					OpenSignatureActivity();
					break;
				case Resource.Id.actionOverFlow:
					ShowOverFlowQuestion();
					break;
			}
			// Handled items still fall through to the base implementation, whose return value is
			// used.
			return base.OnOptionsItemSelected(item);
		}

		public override void OnResume()
		{
			base.OnResume();

			// Done is re-enabled here because ButtonDone_ClickAsync disables it, and some of its
			// paths leave it disabled.
			mButtonDone.Enabled = true;
			SetPreviousException(productGroupComparison);
			SetToolbarSignatureIconVisibility();

			if (SelectedRouteFragment.BrowsingMode)
			{
				mButtonScan.Visibility = ViewStates.Gone;
				mButtonDone.Text = Activity.GetString(Resource.String.SelectedRouteFrag_BrowsingMode_Back);
				mButtonDone.Visibility = ViewStates.Visible;
				HideSignatureIc();
			}

			ShowCustomerAcknowledgementsReceivedNotification();
		}

		public override void OnDetach()
		{
			base.OnDetach();

			var actBase = (RoutesActivity)Activity;
			actBase.ToolbarMenuItemOpenSignatureActivity?.SetVisible(false);
		}


		/// <summary>
		/// Resolves a list row to a package name and opens PackageInfoFragment for it. A trailing
		/// "(...)" suffix is cut off: for "ABC123 (2)", LastIndexOf finds index 7 and the result is
		/// "ABC123 ", keeping the trailing space. Names starting with "LPKY" are replaced by the
		/// Ident carried in the click args.
		/// </summary>
		private void RecyclerAdapter_ItemClick(object sender, utils.AdapterClickEventArgs e)
		{
			SelectedRouteFrag.SelectedVisit = Visit;
			try
			{
				string ident = ((ProductGroupItemEA)e).Ident;
				(string name, List <JsonPlannedPackage> packs) thisSel = recyclerAdapter.GetElementAt(e.Position);
				string name = thisSel.name;
				if (name.EndsWith(")")) {
					name = TrimOffDebugData(name);
				}
				if (name.StartsWith("LPKY") && ident != null)
				{
					name = ident;
				}

				// When RouteScanNeed knows the name, the package object is shown. Otherwise only
				// the identity string is passed on.
				JsonPlannedPackage pPack = RouteScanNeed.Instance.GetPackage(name);
				// A new info fragment is opened only when none exists or the current one has
				// stopped, so repeated taps do not stack fragments.
				if (PackageInfoFragment.Current == null || PackageInfoFragment.Current.Stopped)
				{
					var packageInfoFrag = new PackageInfoFragment(this, Visit);

					UnitsScanFragment.ShowExceps = true;

					if (pPack != null)
					{
						packageInfoFrag.SetSelectedPackage(pPack, UnitsScanFragment.ScanMode.Unload);
					}
					else
					{
						packageInfoFrag.SetSelectedPackageIdent(name, UnitsScanFragment.ScanMode.Unload);
					}
					((RoutesFragment)FragmentManager.FindFragmentByTag("routesFragment")).ShowFragment(packageInfoFrag, "packageInfoFragment");
				}

			}
			catch (Exception ex)
			{
				Utils.Log(Level.ERROR, "ProductGroupInfoFragment - ItemClick(): Exception; " + ex.ToString());
			}
		}

		/// <summary>
		/// Requires a "(" in the string. Without one, LastIndexOf returns -1 and Substring throws;
		/// the caller's catch then logs the error.
		/// </summary>
		private string TrimOffDebugData(string ident)
		{
			return ident.Substring(0, ident.LastIndexOf("("));
		}

		/// <summary>
		/// One acknowledgement shows the singular text, and more than one shows the count followed
		/// by the plural text. A null or empty list hides the view. The view is looked up through
		/// the activity, not the fragment's own view.
		/// </summary>
		private void ShowCustomerAcknowledgementsReceivedNotification()
		{
			var textView = (TextView)Activity.FindViewById(Resource.Id.textViewCustomerAcknowledgementsReceived);

			if (Visit.CustomerAcknowledgements?.Count == 1)
			{
				textView.Text = Activity.GetString(Resource.String.SelectedRouteFrag_OnPlace_CustomerAcknowledgementReceived);
				textView.Visibility = ViewStates.Visible;
			}
			else if (Visit.CustomerAcknowledgements?.Count > 1)
			{
				textView.Text = $"{Visit.CustomerAcknowledgements.Count} {Activity.GetString(Resource.String.SelectedRouteFrag_OnPlace_MultipleCustomerAcknowledgementsReceived)}";
				textView.Visibility = ViewStates.Visible;
			}
			else
			{
				textView.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// Returns true only after the user accepts the prompt and the signature activity is
		/// opened, which tells the caller to stop. The prompt appears only when the visit has no
		/// acknowledgement yet and requires a signature without being a terminal (null IsTerminal
		/// counts as not terminal). In addition, at least one package must count toward the
		/// signature, or no package is scanned while some package exception has a
		/// signature-requiring code.
		/// </summary>
		private async Task<bool> EnsureAcknowledgementAsync()
		{
			if (Visit.CustomerAcknowledgements == null || Visit.CustomerAcknowledgements.Count == 0)
			{
				if (Visit.CustomerAcknowledgements?.Count > 0)
				{
					return false;
				}

				bool signatureNeededAccordingToVisit = (Visit.RequiresSignature ?? false) && (Visit.IsTerminal == null || Visit.IsTerminal == false);

				IEnumerable<string> signatureExcepCodes = Utils.GetExceptions(ExceptionContext.NONE)
					.Where(e => e.RequiresSignature)
					.Select(e => e.Code);

				// Visit exceptions whose codes do not require a signature; a package carrying one
				// of these is left out of both counts below.
				IEnumerable<JsonException> visitExcepsNotNeedingSignature = Visit.Exceptions == null ? new List<JsonException>() : Visit.Exceptions.Where(e => !signatureExcepCodes.Contains(e.Code));

				// Scanned packages with a cargo name and none of those exceptions. Example: the
				// visit requires a signature and one scanned package has no exceptions, so this
				// count is 1 and the prompt is shown.
				List<JsonPlannedPackage> packsExcepsNotNeedingSignature = Visit.Packages
					.Where(pkg => pkg.UnloadScanned && visitExcepsNotNeedingSignature.FirstOrDefault(e => e.PackageIdent == pkg.PackageIdentity) == null && pkg.CargoName != null).ToList();

				// Unscanned packages that still need an unload scan according to RouteScanNeed and
				// carry none of those exceptions.
				List<JsonPlannedPackage> packsNoExceps = Visit.Packages
					.Where(pkg => !pkg.UnloadScanned && visitExcepsNotNeedingSignature.FirstOrDefault(e => e.PackageIdent == pkg.PackageIdentity) == null && RouteScanNeed.Instance.NeedsScann(pkg, UnitsScanFragment.ScanMode.Unload, new List<JsonException>()) && pkg.CargoName != null).ToList();

				int packsExcepsNotNeedingSignatureCount = packsExcepsNotNeedingSignature.Count();
				int packsNoExcepsCount = packsNoExceps.Count();

				bool signatureNeededAccordingToPackages = packsExcepsNotNeedingSignatureCount > 0 || packsNoExcepsCount > 0;

				// With Exceptions null, the null-conditional chain yields null and "null > 0" is
				// false, so this part is false.
				bool allPackagesHaveSignatureNeedingExceptions = Visit.Packages.Where(pkg => pkg.UnloadScanned).Count() == 0
					&& Visit.Exceptions?.Where(e => e.PackageIdent != null).Where(e => signatureExcepCodes.Contains(e.Code))?.Count() > 0;


				if (signatureNeededAccordingToVisit && (signatureNeededAccordingToPackages || allPackagesHaveSignatureNeedingExceptions))
				{
					var message = Activity.GetString(Resource.String.SelectedRouteFrag_AcknowledgementRequired);

					if (await AsyncOkDialog.ShowAsync(Activity, message))
					{
						OpenSignatureActivity();
						return true;
					}
				}
			}
			return false;
		}

		private bool SignatureNeededAccordingToExceptions()
		{
			IEnumerable<JsonException> nonBarcodeExceps = Visit.Exceptions == null ? new List<JsonException>() : Visit.Exceptions.Where((e) => e.CargoName == null);
			bool unprocessedPackage = mPackages.Any(pkg => Visit.Exceptions == null || (Visit.Exceptions != null && !Visit.Exceptions.Any(e => e.PackageIdent == pkg.PackageIdentity)));

			bool signatureNeededAccordingToPkgs = unprocessedPackage && nonBarcodeExceps.Count() == 0;

			List<SubException> allExceps = Utils.GetExceptions(ExceptionContext.NONE);

			bool signatureNeededAccordingToVisit = mPackages.All(pkg => Visit.Exceptions != null && Visit.Exceptions.Any(e => e.PackageIdent == pkg.PackageIdentity))
				|| nonBarcodeExceps.Count() > 0;

			bool envisionedExcepAsked = false;
			if (Visit.Exceptions != null)
			{
				envisionedExcepAsked = mPackages
					.SelectMany(pkg => Visit.Exceptions.Where(e => e.PackageIdent == pkg.PackageIdentity))
					.Where(e => (allExceps.FirstOrDefault(ei => ei.Code == e.Code)?.RequiresSignature ?? false)).Any()
					|| nonBarcodeExceps.Where(e => (allExceps.FirstOrDefault(ei => ei.Code == e.Code)?.RequiresSignature ?? false)).Any();
			}

			return signatureNeededAccordingToPkgs || signatureNeededAccordingToVisit && envisionedExcepAsked;
		}


		/// <summary>
		/// Finds the pick visits paired with this drop visit through VisitPairs, keeping those that
		/// exist in the route and are neither Visited nor Departed. If any remain, a dialog lists
		/// their place names joined by ", " and false is returned, so Done, Scan and overflow all
		/// abort. Example: picks 5 and 6 pair with this drop and only 6 is still open, so the
		/// dialog names visit 6's place.
		/// </summary>
		private bool CheckAllLoadsAreDone()
		{
			SelectedRouteFragment selectedRouteFrag = (SelectedRouteFragment)FragmentManager.FindFragmentByTag("selectedRouteFragment");

			var undoneLoadVisits = selectedRouteFrag.SelectedRoute.VisitPairs
				.Where(vp => vp.dropVisitId == Visit.VisitId)
				.Select(vp => vp.pickVisitId)
				.ToList()
				.Select(id => selectedRouteFrag.SelectedRoute.Visits.FirstOrDefault(v => v.VisitId == id))
				.Where(v => v != null)
				.Where(lv => !lv.Visited && lv.Departed == null);

			if (undoneLoadVisits.Count() > 0)
			{
				var undonePlaces = string.Join(", ", undoneLoadVisits.Select(uv => uv.PlaceName).ToList());
				utils.YesNoDialog yesNoDialog = new("Virhe", $"Suorita lastauspaikka valmiiksi ennen purkutehtävää ({undonePlaces})", (object senderAlert, Android.Content.DialogClickEventArgs args) =>
				{
				}, (Activity)Activity);
				yesNoDialog.Show();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs after the user confirms in AskToConfirmUnload; cancelling re-enables Done. A
		/// LASTAUSPURKU visit is marked unload-done. If its load is also done, the place-visited
		/// request is sent and the fragment pops. Otherwise UpdateLoadUnloadVisit receives one
		/// callback that only pops and one that sends the request and then pops. A successful
		/// request saves and removes the visit from the selected route.
		/// </summary>
		private void DoUnloadAction(SelectedRouteFragment selectedRouteFrag, bool overFlowVisit = false)
		{

			SelectedRouteFragment.AskToConfirmUnload(selectedRouteFrag.GetAct(), Visit, selectedRouteFrag.SelectedRoute, returnPosition, () =>
			   {
				   if (Visit.ActionEvent == ActionEvent.LASTAUSPURKU)
				   {
					   Visit.IsUnloadDone = true;
					   // IsUnloadDone was set just above, so only IsLoadDone decides this branch.
					   if (Visit.IsUnloadDone == true && Visit.IsLoadDone == true)
					   {
						   if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(Visit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
						   {
							   selectedRouteFrag.SaveAndRemoveSelectedVisit(Visit);
						   }

						   FragmentManager.PopBackStack();
					   }
					   else
					   {

						   selectedRouteFrag.UpdateLoadUnloadVisit(Visit, null, () =>
						   {
							   FragmentManager.PopBackStack();
						   },
						   () =>
						   {
							   if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(Visit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
							   {
								   selectedRouteFrag.SaveAndRemoveSelectedVisit(Visit);
							   }

							   FragmentManager.PopBackStack();
						   });
					   }
				   }
				   else
				   {
					   // For other action events, the back stack is popped before the request is
					   // sent.
					   FragmentManager.PopBackStack();
					   if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(Visit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
					   {
						   selectedRouteFrag.SaveAndRemoveSelectedVisit(Visit);
					   }
				   }
			   },
			   () =>
			   {
				   mButtonDone.Enabled = true;
			   }, false, false, null);
		}

		/// <summary>
		/// Takes the drop exception types flagged RejectScan and clears UnloadScanned on every
		/// scanned package in this visit's pair that carries one of those codes. Example: P1 and P2
		/// are scanned and P2 has a reject exception, so P2 becomes unscanned and the warning is
		/// formatted with "P2". The warning is posted to the UI thread and not awaited.
		/// </summary>
		private void CheckRejects()
		{
			bool anyRejects = false;
			List<SubException> allExcepsForDrop = Utils.GetExceptions(ExceptionContext.FOR_DROP);
			IEnumerable<string> rejectTypeCodes = allExcepsForDrop.Where(et => et.RejectScan).Select(et => et.Code);

			var visitPair = SelectedRouteFrag.SelectedRoute.VisitPairs
				.FirstOrDefault(vp => vp.dropVisitId == Visit.VisitId);

			IEnumerable<JsonException> rejectExceps = Visit.Exceptions?.Where(ex => rejectTypeCodes.Contains(ex.Code));

			rejectExceps ??= new List<JsonException>();

			// Works on the visit pair's planPkgs list, not on mPackages.
			var scannedPkgs = visitPair.planPkgs.Where(pp => pp.UnloadScanned);
			List<string> rejectedPkgs = new();

			foreach (JsonPlannedPackage su in scannedPkgs)
			{
				if (rejectExceps.FirstOrDefault(re => re.PackageIdent == su.PackageIdentity) is not null)
				{
					su.UnloadScanned = false;
					anyRejects = true;
					rejectedPkgs.Add(su.PackageIdentity);
				}
			}

			if (anyRejects)
			{
				var msgStr = ((Activity)Activity).Resources.GetString(Resource.String.exception_frag_rejected_pkgs_warning);
				var msg = string.Format(msgStr, string.Join(',', rejectedPkgs));
				((Activity)Activity).RunOnUiThread(() =>
				{
					AsyncOkDialog.ShowAsync(Activity, msg);
				});
			}
		}



		protected override void ClearSpecificExceptionData()
		{
			// No specific data to clear
		}

		/// <summary>
		/// Uses the same all-packages rule as productGroupComparison. On success, Info comes from
		/// the matching exception of the last package checked.
		/// </summary>
		protected override Tuple<bool, string> TryGetPreviousExceptionInfo(string code)
		{
			JsonException ex = null;
			if (Visit.Exceptions != null && mSelectedPackage.Packages != null)
			{
				foreach (JsonPlannedPackage pack in mSelectedPackage.Packages)
				{
					ex = Visit.Exceptions.FirstOrDefault(e => e.Code == code && e.PackageIdent == pack.PackageIdentity);
					if (ex == null)
					{
						break;
					}
				}
			}
			if (ex != null)
				return new Tuple<bool, string>(true, ex.Info);
			return new Tuple<bool, string>(false, null);
		}

		/// <summary>
		/// The yes button runs OverFlowActions; the no button does nothing beyond closing the
		/// question.
		/// </summary>
		private void ShowOverFlowQuestion()
		{
			var yesResIdent = Resource.String.exception_frag_overflow_question;
			Dictionary<int, Action> yesButtons = new()
			{
				{
					Resource.String.overflow_question_yes,
					() =>
					{
						OverFlowActions();
					}
				},{
					Resource.String.back_button_ask_no,
					() =>
					{
						return;
					}
				}
			};

			QuestionFragment questionFragment = new((Activity)Activity, null, yesResIdent, yesButtons, null, false);
			FragmentTransaction transaction = Activity.SupportFragmentManager.BeginTransaction();
			questionFragment.Show(transaction, "questionFragment");
		}

		/// <summary>
		/// Stops if paired loads are unfinished. It then stores the merged packages on the visit,
		/// marks it as overflow and saves its state. The selected-route fragment is looked up
		/// before PopBackStack so it can still be used for the place-visited request. A successful
		/// request saves and removes the visit.
		/// </summary>
		private void OverFlowActions()
		{
			if (CheckAllLoadsAreDone() == false)
			{
				return;
			}

			Visit.Packages = GetAllPkgs();
			Visit.OverflowMarked = true;

			dbManager.SaveVisitState(Visit);

			var selectedRouteFrag = (SelectedRouteFragment)FragmentManager.FindFragmentByTag("selectedRouteFragment");

			FragmentManager.PopBackStack();

			if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(Visit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
			{
				selectedRouteFrag.SaveAndRemoveSelectedVisit(Visit);
			}
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();
		}

		/// <summary>
		/// Done is disabled at once so repeated taps cannot start the flow twice, and the base
		/// helper re-enables it after a delay. The checks run in a fixed order. The pending
		/// exception is stored first, then rejected packages lose their scanned state. Unfinished
		/// load visits stop the flow, the final package list is written, and the signature check
		/// can divert to signing. Only then are remaining scans checked.
		/// </summary>
		protected override async Task ButtonDone_ClickAsync(object sender, EventArgs e)
		{

			mButtonDone.Enabled = false;
			Button btn = (Button)sender;
			SelectedRouteFrag.SelectedVisit = Visit;

			EnableDoneBtnWithDelay();

			if (SelectedRouteFragment.BrowsingMode)
			{
				((Activity)Activity).OnBackPressed();
				return;
			}
			if (UnloadDoneButtonMode == DoneButtonMode.ReturnToSign)
			{
				OpenSignatureActivity();
				return;
			}

			// Saves the exception currently selected in the form before any of the checks read
			// visit exceptions.
			PutExceptionToVisit(mSelectedSubException);
			SelectedRouteFragment selectedRouteFrag = (SelectedRouteFragment)FragmentManager.FindFragmentByTag("selectedRouteFragment");

			// Runs before the scan-need check below so rejected packages are already marked
			// unscanned when that check runs.
			CheckRejects();

			if (CheckAllLoadsAreDone() == false)
			{
				return;
			}

			Utils.HideSoftKeyboard(btn, Activity);

			// Asetetaan lopulliset packaget Visittiin, varmistusmielessä
			Visit.Packages = GetAllPkgs();
			// Every package, planned or unplanned, is tagged with task "drop" before the visit is
			// finished.
			Visit.Packages.ForEach(p => p.Task = "drop");

			if (await EnsureAcknowledgementAsync())
			{
				return;
			}

			if (!RouteScanNeed.Instance.NeedsPlannedScannings(Visit, UnitsScanFragment.ScanMode.Unload))
			{
				DoUnloadAction(selectedRouteFrag);
			}
			else
			{
				// When scans are missing, a question offers two actions. Resuming scanning calls
				// ButtonScan_Click with a non-null sender. Entering exceptions re-enables Done so
				// the form can be used. The onOptionSelected handler also re-enables Done and
				// returns false.
				List<JsonPlannedPackage> missingScans = RouteScanNeed.Instance.GetStillNeededScans(Visit, UnitsScanFragment.ScanMode.Unload);
				RoutesActivity routA = (RoutesActivity)Activity;
				var message = string.Format(routA.GetString(Resource.String.scan_frag_msg_still_needed_scans), missingScans.Count);
				Dictionary<string, System.Action> buttons = new()
				{
					{
						"Skannaa",
						() =>
						{
							routA.Log(Level.TRACE, "SelectedRouteFragment - Resume scanning");
							ButtonScan_Click(this, null);
						}
					},{
						"Syötä poikkeama(t)",
						() =>
						{
							routA.Log(Level.TRACE, "SelectedRouteFragment - Add exceptions chosen");
							mButtonDone.Enabled = true;
							return;
						}
					}
				};
				Func<bool> onOptionSelected = () =>
				{
					mButtonDone.Enabled = true;
					return false;
				};
				QuestionFragment questionFragment = new("Purku", message, buttons, onOptionSelected, false);
				FragmentTransaction transaction = routA.SupportFragmentManager.BeginTransaction();
				questionFragment.Show(transaction, "questionFragment");
			}
		}

		public IScannResultUser.UnplannedLoadPkgScheme GetUnplannedLoadScheme()
		{
			// Unplanned packages found during unload scanning are reported as added without asking
			// the user.
			return IScannResultUser.UnplannedLoadPkgScheme.SilentlyAdd;
		}

		public void AddUnplannedPackage(string barcode)
		{

		}

		private bool PkgNeedsScanning(string packIdent)
		{
			return RouteScanNeed.Instance.PkgNeedsScanning(UnitsScanFragment.ScanMode.Unload, packIdent, (int)Visit.VisitId);
		}

		public JsonVisit LoadVisit { get; set; }


		/// <summary>
		/// The getter builds a new single-entry dictionary each time. The setter reads only the
		/// first entry, which throws on an empty dictionary, and then recomputes whether the
		/// overflow option applies.
		/// </summary>
		public Dictionary<JsonVisit, List<JsonPlannedPackage>> VisitsAndPackages
		{
			get => new Dictionary<JsonVisit, List<JsonPlannedPackage>>()
			{
				{ Visit,  mPackages }
			};
			set
			{
				var kvPair = value.First();
				Visit = kvPair.Key;
				mPackages = kvPair.Value;
				CheckPPA();
			}
		}

		/// <summary>
		/// Overflow is enabled when any package with both CargoName and PackageIdentity has
		/// CargoName "PPA". mOverFlow is null until the options menu exists, hence the
		/// null-conditional call.
		/// </summary>
		private void CheckPPA()
		{
			mEnableOverFlow = mPackages.Where(p => p.CargoName != null && p.PackageIdentity != null).Any(p => p.CargoName.Equals("PPA"));
			mOverFlow?.SetVisible(mEnableOverFlow);
		}

		/// <summary>
		/// Totals cover planned packages only. Unplanned packages are split by the "LPKY" prefix:
		/// LPKY ones count only when scanned, while the others count regardless of scan state.
		/// Example: 3 of 5 planned scanned, 2 other unplanned and no LPKY gives "3/5 (2)". When
		/// Visit.Packages is null, both counts are null, which is not equal to 0, so the last
		/// branch runs.
		/// </summary>
		public void Refresh()
		{
			int total = mPackages.Where(pp => pp.CargoName != null && pp.PackageIdentity != null && !pp.Unplanned).Count();
			int scanned = mPackages.Where(pp => pp.CargoName != null && pp.PackageIdentity != null && !pp.Unplanned && pp.UnloadScanned).Count();

			int? unplannedScannedLuenta = Visit.Packages?.Where(p => p.UnloadScanned && p.Unplanned && p.PackageIdentity.StartsWith("LPKY"))?.Count();
			int? unplannedScannedNonLuenta = Visit.Packages?.Where(p => p.Unplanned && !p.PackageIdentity.StartsWith("LPKY"))?.Count();

			if (unplannedScannedNonLuenta == 0 && unplannedScannedLuenta == 0)
			{
				tvScannTotals.Text = $"{scanned}/{total}";
			}
			else
			{
				if (unplannedScannedNonLuenta == 0)
				{
					tvScannTotals.Text = $"{scanned}/{total}\n" +
						$"Suunnittelematon kuljetusyksikköluenta {unplannedScannedLuenta}/0";
					PPATextNotification(tvScannTotals);
				}
				else
				{
					if (unplannedScannedLuenta == 0)
					{
						tvScannTotals.Text = $"{scanned}/{total} ({unplannedScannedNonLuenta})";
					}
					else
					{
						tvScannTotals.Text = $"{scanned}/{total} ({unplannedScannedNonLuenta})\n" +
							$"Suunnittelematon kuljetusyksikköluenta {unplannedScannedLuenta}/0";
						PPATextNotification(tvScannTotals);
					}
				}
				
			}
			RefreshRecyclerAdapter();
		}

		/// <summary>
		/// Appends the extra line whenever any package has CargoName "PPA".
		/// </summary>
		private void PPATextNotification(TextView tvScannTotals)
		{
			if (mPackages.Where(p => p.CargoName != null)
			.Any(p => p.CargoName.Equals("PPA")))
			{
				tvScannTotals.Text += "\n(Ei välitetä ylivuodossa)";
			}
		}

		/// <summary>
		/// Rebuilds from GetAllPkgs so unplanned packages added to the visit since the last refresh
		/// appear in the list.
		/// </summary>
		private void RefreshRecyclerAdapter()
		{
			List<JsonPlannedPackage> pkgs = GetAllPkgs();



			recyclerAdapter.SetPackages(pkgs);
			recyclerAdapter.UpdateProductGroups();
			recyclerAdapter.NotifyDataSetChanged();
			recyclerView.Invalidate();
		}

		/// <summary>
		/// The justResume argument is ignored. The null sender makes ButtonScan_Click pass true as
		/// StartScan's last argument.
		/// </summary>
		public void ResumeScanning(bool? justResume = null)
		{
			ButtonScan_Click(null, null);
		}

		void IScannResultUser.EndScanning()
		{
			EndScanning();
		}

		void IScannResultUser.MarkMobileVisionScanningAsFinishedFromCurrentThread()
		{
			MarkMobileVisionScanningAsFinishedFromCurrentThread();
		}

		/// <summary>
		/// Static flag set by PauseScanningIfRunning and cleared by ResumeScanningIfNotRunning and
		/// InitScanning.
		/// </summary>
		public static bool Paused { get; set; }
		/// <summary>
		/// The handler is created with this fragment as its IScannResultUser before Refresh fills
		/// the totals and the list.
		/// </summary>
		private void InitScanning()
		{
			UnloadCargoFragment.Paused = false;
			ScanMode = UnitsScanFragment.ScanMode.Unload;
			mScanResHndlr = new ScannResultManager(this);
			Refresh();
		}

		/// <summary>
		/// Each scan result pair goes to the ScannResultManager. Its first callback shows the
		/// unknown-package toast and pauses the scanner. Its second callback resumes the scanner.
		/// Only Java.Lang.Exception is caught and logged here.
		/// </summary>
		private void ButtonScan_Click(object sender, EventArgs e)
		{
			if (CheckAllLoadsAreDone() == false)
			{
				return;
			}

			try
			{
				{
					ScanningManager.StartScan("Lue kollilappu", (pair) =>
					{
						mScanResHndlr.HandleScanResult(pair.Item1, pair.Item2, false, () =>
						{
							Utils.ShowUnknownPkgToast(RoutesActivity.Current, pair.Item1);
							PauseScanningIfRunning();
						}, () =>
						{
							ResumeScanningIfNotRunning();
						});
					}, false, null, null,
					sender == null);
				}
			}
			catch (Java.Lang.Exception ex)
			{
				applogger.Log(Level.ERROR, "UnitScanFragment - StartScanning(): Exception: " + ex.ToString());
			}
		}

		private void EndScanning()
		{
		}

		private void MarkMobileVisionScanningAsFinishedFromCurrentThread()
		{
		}

		/// <summary>
		/// mSelectedPackage is a wrapper whose Packages is the same list as mPackages, so exception
		/// lookups cover every package of the visit. Unplanned packages already on the visit are
		/// merged in only when no load visit is given.
		/// </summary>
		public void SetPackages(List<JsonPlannedPackage> pPackages, JsonVisit pVisit, JsonVisit pLoadVisit = null, int pPosition = 0, JsonRoute pRoute = null)
		{
			mPackages = pPackages;
			mSelectedPackage = new JsonPlannedPackage();
			mSelectedPackage.Packages = mPackages;
			Visit = pVisit;
			mLoadVisit = pLoadVisit;
			returnPosition = pPosition;
			route = pRoute;

			if (mLoadVisit == null)
			{
				SetUnplannedPackages();
			}
		}

		/// <summary>
		/// Duplicates are detected by DBGuidId. Additions go into the shared static list, which is
		/// also mSelectedPackage.Packages.
		/// </summary>
		private void SetUnplannedPackages()
		{
			if (Visit.Packages != null)
			{
				foreach (JsonPlannedPackage pkg in Visit.Packages.Where(p => p.Unplanned))
				{
					var found = mPackages.FirstOrDefault(p => p.DBGuidId == pkg.DBGuidId);
					if (found == null)
					{
						mPackages.Add(pkg);
					}
				}
			}
		}

		private UnitsScanFragment.ScanMode _scanMode;

		public UnitsScanFragment.ScanMode ScanMode
		{
			get { return _scanMode; }
			set { _scanMode = value; }
		}

		/// <summary>
		/// Resolved through the "selectedRouteFragment" tag on each access.
		/// </summary>
		List<JsonVisit> IScannResultUser.RouteVisits => ((SelectedRouteFragment)FragmentManager.FindFragmentByTag("selectedRouteFragment")).SelectedRoute.Visits;
		JsonVisit IScannResultUser.UnloadVisit => Visit;

		public void ScannAgainActions()
		{
			ResumeScanningIfNotRunning();

		}
		/// <summary>
		/// Sends the single barcode to BarcodeReporting. When a report comes back, its first
		/// image's description, Base64 data and content type are handed to AddReportedBarcode; with
		/// no image those become null. Both the completion callback and the rejection callback
		/// resume scanning, and the rejection also shows the rejected codes in a toast.
		/// </summary>
		public void InformUnknownPackageActions(string barcode)
		{
			List<string> barcodes = new List<string>() { barcode };
			var barcodeReporting = new RoutesActivity.BarcodeReporting((RoutesActivity)RoutesActivity.Current, (string remBarcode) => { }, (barcodePkg) =>
			{

				var imageWithB64Data = barcodePkg.images.FirstOrDefault();

				AddReportedBarcode(barcodePkg.PackageIdentity, imageWithB64Data?.description, imageWithB64Data?.imageData.Base64, imageWithB64Data?.imageData.h.ContentType);
			});
			barcodeReporting.ReportUnknownPkgs(barcodes, RoutesActivity.UnloadScanImageCaptureRequestCode, () =>
			{
				ResumeScanningIfNotRunning();
			}, (string codesStr) =>
			{
				Android.Widget.Toast.MakeText(Activity, "Luenta hylättiin (" + codesStr + ")", ToastLength.Long).Show();
				ResumeScanningIfNotRunning();
				return false;
			}, false);
		}

		/// <summary>
		/// Clears Paused first. The scanner is continued only if an MLKit scanner fragment exists
		/// and is not already running; without one, only the flag changes.
		/// </summary>
		public void ResumeScanningIfNotRunning()
		{
			UnloadCargoFragment.Paused = false;
			MLKitScannFragment mLKitScan = MLKitScannFragment.Current;
			if (mLKitScan != null)
			{
				ScanningManager.IScannFragmentUIControl scan = mLKitScan;
				if (!scan.Running)
				{
					scan.ContinueScanning();
				}
			}
		}

		/// <summary>
		/// Mirror of ResumeScanningIfNotRunning: sets Paused and pauses only a running scanner.
		/// </summary>
		private void PauseScanningIfRunning()
		{
			UnloadCargoFragment.Paused = true;

			MLKitScannFragment mLKitScan = MLKitScannFragment.Current;
			if (mLKitScan != null)
			{
				ScanningManager.IScannFragmentUIControl scan = mLKitScan;
				if (scan.Running)
				{
					scan.PauseScanning();
				}
			}
		}

		/// <summary>
		/// Builds an unplanned package marked DifferentRoute, already unload-scanned and tasked
		/// "drop". It is saved on the database handler and the view refreshed only if RouteScanNeed
		/// accepts it. Scanning resumes either way.
		/// </summary>
		public void OnRouteOnPlaceActions(string barcode)
		{
			var unplanned = new JsonPlannedPackage()
			{
				PackageIdentity = barcode,
				DifferentRoute = true,
				Unplanned = true,
			};
			unplanned.UnloadScanned = true;
			unplanned.CargoName = ((Activity)Activity).Resources.GetString(Resource.String.unplanned_cargo_name);
			unplanned.Task = "drop";
			if (RouteScanNeed.Instance.MarkAndAddUnplannedScanned(unplanned, Visit, UnitsScanFragment.ScanMode.Unload))
			{
				dbManager.Handler.Post(() =>
				{
					dbManager.SaveNewUnplannedPackageOnVisit(unplanned, Visit);
				});
				Refresh();
			}
			ResumeScanningIfNotRunning();


		}
		public void OnRouteDifferentPlaceActions()
		{
			ResumeScanningIfNotRunning();
		}

		/// <summary>
		/// Like OnRouteOnPlaceActions, but the package is tied to this visit's id, not marked
		/// DifferentRoute, and carries the reported image. It does not resume scanning itself.
		/// </summary>
		public void AddReportedBarcode(string barcode, string additionalText, string base64tagImg, string contentType)
		{
			var unplanned = new JsonPlannedPackage()
			{
				PackageIdentity = barcode,
				Unplanned = true,
				DropVisitId = Visit.VisitId,
				DifferentRoute = false,
				UnloadScanned = true,
				CargoName = ((Activity)Activity).Resources.GetString(Resource.String.unplanned_cargo_name),
				Task = "drop",
				Images = new List<RequestModelPackageStatus.Image>()
				{
					new RequestModelPackageStatus.Image()
					{
						description = additionalText,
						imageData = new RequestModelPackageStatus.ImageData()
						{
							Base64 = base64tagImg,
							h = new RequestModelPackageStatus.H()
							{
								ContentType = contentType
							}
						}
					}
				}
			};
			if (RouteScanNeed.Instance.MarkAndAddUnplannedScanned(unplanned, Visit, UnitsScanFragment.ScanMode.Unload))
			{
				dbManager.Handler.Post(() =>
				{
					dbManager.SaveNewUnplannedPackageOnVisit(unplanned, Visit);
				});
				Refresh();
			}
		}

		public void BarCodeScanned(string barCode)
		{
		}
	}
}
