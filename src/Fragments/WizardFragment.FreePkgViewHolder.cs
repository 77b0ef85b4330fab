/*
 * Runs the free-scanning wizard's package list and its per-visit manager. Each list row shows a
 * package and one action button whose label and effect follow the package's state: fetch its info,
 * drop an invalid code, or report it as unknown. Unfetched codes are split into two groups by the
 * "LPKY" prefix. Ordinary codes are fetched in one batch, and "LPKY" codes one call at a time.
 * Results update the packages in place, and the adapter and totals are refreshed once a group is
 * done. The visit manager turns the planned-unload checks and saves into fixed results or no-ops,
 * and keeps free exceptions in its own list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using CalvaTo.Adapters;
using CalvaTo.DataModels;
using CalvaTo.Managers;
using CalvaTo.NLog;
using CalvaTo.utils;

namespace CalvaTo.Fragments
{
	public partial class WizardFragment : FragmentLogger, ViewPager.IOnPageChangeListener
	{
		internal partial class FreeScanningPhase : UnloadScanningPhase
		{
			public class FreePkgViewHolder : SignatureListingFragment.PkgViewHolder
			{
				public Button ReportUnknownPkgBtn { get; set; }

				public FreePkgViewHolder(View view, FreeScanningPhase freeDeliveryScanningPhase) : base(view)
				{
					// Both click handlers are attached here, once per holder, so rebinding the
					// holder to a different package needs no new subscriptions. The handlers read
					// this.Pkg at click time.
					this.ReportUnknownPkgBtn = view.FindViewById<Button>(Resource.Id.reportUnknownPkgBtn);
					this.FreeDelivScanPhase = freeDeliveryScanningPhase;
					this.ItemTxt.Click += ItemTxt_Click;
					this.ReportUnknownPkgBtn.Click += ReportUnknownPkg_Click;
				}

				internal override void Bind(Package item, AndroidX.Fragment.App.FragmentActivity activity)
				{
					base.Bind(item, activity);
					// The button is hidden when the order exists or the package already has at
					// least one image. It is visible only for an unmatched package that has no
					// images yet.
					this.ReportUnknownPkgBtn.Visibility = item.OrderExists ? ViewStates.Gone : item.images != null && item.images.Count > 0 ? ViewStates.Gone : ViewStates.Visible;
					// Red text marks exactly the rows whose action button is visible. Every other
					// row is black.
					ItemTxt.SetTextColor(ReportUnknownPkgBtn.Visibility == ViewStates.Gone ? Android.Graphics.Color.Black : Android.Graphics.Color.Red);

					// The button label follows the same order as the click handler's branches: not
					// fetched, then invalid, then reportable.
					if (!item.InfoFetched)
					{
						ReportUnknownPkgBtn.Text = "Hae tiedot";
					}
					else if (item.Invalid)
					{
						ReportUnknownPkgBtn.Text = "Koodi ei kelpaa";
					}
					else
					{
						ReportUnknownPkgBtn.Text = "Ilmoita tuntematon kolli";
					}

				}

				private void ReportUnknownPkg_Click(object? sender, EventArgs e)
				{
					// Invalid is checked before InfoFetched because a rejected code also has
					// InfoFetched set, and it must be removed rather than reported.
					if (this.Pkg.Invalid)
					{
						RemoveCode();
					}
					else if (this.Pkg.InfoFetched)
					{
						// The first callback removes the package with the given barcode. The
						// second replaces the list entry with the reported package. It carries
						// over the old FetchedInfo and uploads the first image before adding the
						// package back.
						RoutesActivity.BarcodeReporting barcodeReporting = new RoutesActivity.BarcodeReporting(RoutesActivity.CurrentRoutesAct,
						(remBarcode) =>
						{
							var rItem = FreeDelivScanPhase.MPackages.FirstOrDefault(p => p.PackageIdentity == remBarcode);
							this.FreeDelivScanPhase.MPackages.Remove(rItem);
							FreeScanningPhase.FreeAdapter.NotifyDataSetChanged();
							this.FreeDelivScanPhase.UpdateUIComponents();

						}, async (barcodePkg) =>
						{
							// The list entry is removed before the awaited upload and added back
							// only afterwards. Until then, the package is missing from MPackages.
							barcodePkg.AutographNecessary = true;
							var rItem = FreeDelivScanPhase.MPackages.FirstOrDefault(p => p.PackageIdentity == barcodePkg.PackageIdentity);
							this.FreeDelivScanPhase.MPackages.Remove(rItem);
							barcodePkg.FetchedInfo = rItem?.FetchedInfo;
							await HandleSendNewImg(barcodePkg);
							this.FreeDelivScanPhase.MPackages.Add(barcodePkg);
							FreeScanningPhase.FreeAdapter.NotifyDataSetChanged();
							this.FreeDelivScanPhase.UpdateUIComponents();
						});
						List<string> barcodes = [Pkg.PackageIdentity];
						barcodeReporting.ReportUnknownPkgs(barcodes: [Pkg.PackageIdentity], requestCode: RoutesActivity.FreeScanImageCaptureRequestCode, afterAction: () =>
						{
							// Clears the activity's report-in-progress flag when reporting ends,
							// and dismisses any open question dialog found under the
							// "questionFragment" tag.
							RoutesActivity.CurrentRoutesAct.doingReportHandling = false;
							AndroidX.Fragment.App.Fragment prevFragment = RoutesActivity.CurrentRoutesAct.SupportFragmentManager.FindFragmentByTag(tag: "questionFragment");

							if (prevFragment != null)
								((QuestionFragment)prevFragment).Dismiss();
						}, backBtnFunc: (barCodes) => RoutesActivity.CurrentRoutesAct.BackButtonHandling(string.Join(", ", barcodes.ToArray())), true);
					}
					else
					{
						// Reached only for a package whose info has not been fetched yet, matching
						// the "fetch info" label set in Bind.
						FreeDelivScanPhase.FetchInfo();
					}
				}

				/// <summary>
				/// Uploads only the first image of the package as JPEG. It returns the new URI, or
				/// null when there is no image or the response lacks a "success" entry of type
				/// JsonImage. On success, the image's ImageUri is also updated in place.
				/// </summary>
				private async Task<string> HandleSendNewImg(Package barcodePkg)
				{
					RequestModelPackageStatus.Image img = barcodePkg.images.FirstOrDefault();
					string imageUri = null;
					if (img != null)
					{
						NewFileRequest newFile = new(img, "image/jpeg");
						object o2;
						if ((await newFile.SendNewFile()).TryGetValue("success", out o2) && o2 is JsonImage sendNewFileResult)
						{
							imageUri = sendNewFileResult.ImageUri;
							img.ImageUri = imageUri;
						}
					}
					return imageUri;
				}

				private void RemoveCode()
				{
					// Matches by PackageIdentity, so the first package with this code is removed
					// from MPackages.
					var rItem = FreeDelivScanPhase.MPackages.FirstOrDefault(p => p.PackageIdentity == this.Pkg.PackageIdentity);
					this.FreeDelivScanPhase.MPackages.Remove(rItem);
					FreeScanningPhase.FreeAdapter.NotifyDataSetChanged();
					this.FreeDelivScanPhase.UpdateUIComponents();
					Utils.ShowToast("koodi poistettiin");
				}

				private void ItemTxt_Click(object? sender, EventArgs e)
				{
					// Packages with the "LPKY" prefix get only a toast, so their row never opens
					// the detail view.
					if (this.Pkg.PackageIdentity.StartsWith("LPKY"))
					{
						Utils.ShowToast($"LPKY");
					}
					else if (this.Pkg.InfoFetched)
					{
						try
						{
							(BarcodeInfo barcodeInfo, string planOrderIdStr, ResponseModelPackageStatus.JsonPackagePlanOrderInfo pkgInfo) = BarcodeInfoMngr.OrderInfo2BarcodeInfo(this.Pkg.FetchedInfo);
							// Opens the fetched info read-only, with control buttons hidden and
							// empty callbacks. Any conversion or display error is only logged.
							BarcodeInfoMngr.Instance.ShowData(Pkg.PackageIdentity, barcodeInfo, RoutesActivity.CurrentRoutesAct, () => { }, () => { }, editable: false, Pkg.FetchedInfo, hideCntrlButtons:true);
						}
						catch(Exception ex)
						{
							Utils.Log(ex);
						}
					}
				}

				public FreeScanningPhase FreeDelivScanPhase { get; }

				protected override void TextViewX_Click(object? sender, EventArgs e)
				{
					// Removes the row's package directly from the adapter's item list, then
					// refreshes the whole phase.
					var item = FreeScanningPhase.FreeAdapter.Items.FirstOrDefault(i => i.PackageIdentity == this.Pkg.PackageIdentity);
					((List<Package>)FreeScanningPhase.FreeAdapter.Items).Remove(item);
					FreeScanningPhase.FreeAdapter.NotifyDataSetChanged();
					FreeDelivScanPhase.Refresh();

				}
			}

			private async Task DoFetchInfo()
			{
				// Only packages not yet fetched are taken. The "LPKY" ones go into a separate list
				// because a different call fetches them.
				var packageLst = MPackages?.Where(p => !p.InfoFetched).ToList();

				var pkgLst = packageLst?.Where(p => !p.PackageIdentity.StartsWith("LPKY")).ToList();
				var ulLst = packageLst?.Where(p => p.PackageIdentity.StartsWith("LPKY")).ToList();


				if ((pkgLst != null && pkgLst.Count > 0) || (ulLst != null && ulLst.Count > 0))
				{
					ResponseModelPackageStatus respMsg = null;
					List<string> codeList = pkgLst.Select(p => p.PackageIdentity).ToList();
					var ulCodeList = ulLst.Select(p => p.PackageIdentity).ToList();
					// SkipCodes holds codes the server has already rejected. Each loop removes one
					// occurrence per skip entry, so those codes are not sent again.
					foreach (var item in SkipCodes)
					{
						codeList.Remove(item);
					}
					foreach (var item in SkipCodes)
					{
						ulCodeList.Remove(item);
					}
					// Returns when every pending code is in SkipCodes. This stops
					// InterpreteException's retry from looping on an empty request.
					if (codeList.Count == 0 && ulCodeList.Count == 0) return;

					if (codeList.Count() != 0)
					{
						respMsg = await BarcodeInfoMngr.Instance.FetchInfo(codeList);

						if (respMsg != null)
						{
							// Every package in pkgLst is marked fetched, including skipped ones.
							// FetchedInfo is replaced only when the response holds a matching
							// PackageIdentity.
							pkgLst.ForEach(p =>
							{
								p.InfoFetched = true;
								var fetched = respMsg?.Packages.FirstOrDefault(p1 => p1.PackageIdentity == p.PackageIdentity);
								if (fetched != null)
									p.FetchedInfo = fetched;
								p.WasEdited = p.OrderExists;
							});

							// A package with no matching entry in the response has a null
							// FetchedInfo and is not treated as PPA.
							var ppaPkgs = pkgLst.Where(p => p.FetchedInfo?.CargoName == "PPA").Select(p => p.FetchedInfo.PackageIdentity).ToList();

							// Runs before the adapter refresh so that removed PPA packages are
							// already gone when the list redraws.
							HandlePpaPkgs(ppaPkgs, pkgLst);

							FreeAdapter.NotifyDataSetChanged();
							UpdateUIComponents();
						}
						else
						{
							// A null response is handed to InterpreteException. There, a
							// wrong-type code is skipped and the fetch is retried.
							InterpreteException();
						}
					}
					if (ulCodeList.Count() != 0)
					{
						// The callbacks share this counter. When it equals ulCodeList.Count, the
						// last reply has arrived and the list is refreshed once on the UI thread.
						// For example, with three codes, only the third callback refreshes the
						// list.
						int ulFetchCount = 0;
						foreach (string item in ulCodeList)
						{
							//UL codes cant be fetched with PKG info fetch, so we need to do it separately

							Package ul = ulLst.FirstOrDefault(p => p.PackageIdentity == item);
							Managers.BarcodeInfoMngr.Instance.FetchUnitLoadInfo(item, (res)=>
							{
								ulFetchCount++;
								if (res.ok)
								{
									ul.ULFetchedInfo = res.akl;
									ul.InfoFetched = true;

								}
								else
								{
									DictionaryExp fex = DictionaryExp.FishForDictionaryExp(res.e);
									// Only this specific problem type marks the unit load invalid.
									// Any other failure leaves InfoFetched false, so the code is
									// tried again on the next fetch.
									if (fex != null && fex.GetProblemByKey("type") == "tag:zaldazo.fi,2017:BrarolixMobile/problem/package-ident-not-suitable")
									{
										ul.InfoFetched = true;
										ul.Invalid = true;
									}
									Utils.Log(res.e);
								}
								if (ulFetchCount == ulCodeList.Count)
								{
									WizardFragment.Current.Activity.RunOnUiThread(() =>
									{
										FreeAdapter.NotifyDataSetChanged();
										UpdateUIComponents();
									});
								}
							}, true);
						}
					}


				}
			}

			/// <summary>
			/// Removes from MPackages each package whose fetched identity is in the list. It then
			/// shows one dialog with a single "Ok" button listing the codes. The singular or plural
			/// text is chosen by count, for example "A, B" uses the plural string.
			/// </summary>
			private void HandlePpaPkgs(List<string> ppaPkgsBarcodes, List<Package> pkgLst)
			{
				try
				{
					if (ppaPkgsBarcodes == null || ppaPkgsBarcodes.Count == 0)
					{
						return;
					}

					foreach (string ppaPkgBC in ppaPkgsBarcodes)
					{
						Package ppaPkg = this.MPackages.FirstOrDefault(p => p.FetchedInfo?.PackageIdentity == ppaPkgBC);

						if (ppaPkg != null)
						{
							MPackages.Remove(ppaPkg);
						}
					}

					string lisays = ppaPkgsBarcodes.Count > 1 ? RoutesActivity.Current.Resources.GetString(Resource.String.PPA_messageMore) : RoutesActivity.Current.Resources.GetString(Resource.String.PPA_messageSingular);
					string barcodes = string.Join(", ", ppaPkgsBarcodes);
					string displayMessage = string.Format(lisays, barcodes);
					QuestionFragment.AskQ("PPA", displayMessage, new Dictionary<string, Action> { { "Ok", () => { } } }, RoutesActivity.Current);
				}
				catch (Exception ex)
				{
					Utils.Log(ex);
				}
			}

			/// <summary>
			/// Reads the manager's most recent exception instead of taking one as an argument, so
			/// it must run right after the failed FetchInfo.
			/// </summary>
			private async void InterpreteException()
			{
				var ex = BarcodeInfoMngr.Instance.LatestException;
				if (ex != null)
				{
					if (ex is DictionaryExp)
					{
						DictionaryExp dex = ex as DictionaryExp;
						var (wrongTypeOfCode, bc) = CheckWrongTypeOfBarcodeError(dex);
						if (!wrongTypeOfCode)
						{
							Utils.ShowDictionaryException(dex);
						}
						else
						{
							// The rejected code is added to SkipCodes and its package is marked
							// fetched and invalid before the retry. The next DoFetchInfo then
							// leaves it out, so the remaining codes can still be fetched.
							SkipCodes.Add(bc);
							Utils.ShowDictionaryException(dex);
							var rItem = MPackages.FirstOrDefault(p => p.PackageIdentity == bc);
							if (rItem != null)
							{
								rItem.InfoFetched = true;
								rItem.Invalid = true;
							}
							await DoFetchInfo();
						}
					}
					else
					{
						Utils.ShowAlert("Kollien tietojen haku epäonnistui: " + BarcodeInfoMngr.Instance.LatestException.Message);
					}

				}
			}

			/// <summary>
			/// Returns true and the barcode only for a "package-ident-not-suitable" problem. The
			/// barcode is the text between the first two double quotes of the "detail" entry. For
			/// example, a detail of `Code "AB12" not suitable` yields "AB12".
			/// </summary>
			private static (bool, string) CheckWrongTypeOfBarcodeError(DictionaryExp de)
			{
				var problem = de.Problem.FirstOrDefault(p => p.Key == "type");
				if (problem.Value != null && problem.Value.EndsWith("package-ident-not-suitable"))
				{
					var barcode = de.Problem.FirstOrDefault(p => p.Key == "detail");

					if (barcode.Value != null)
					{
						int startIndex = barcode.Value.IndexOf('"') + 1;
						int endIndex = barcode.Value.IndexOf('"', startIndex);
						if (startIndex != -1 && endIndex != -1)
						{
							string bc = barcode.Value[startIndex..endIndex];
							return (true, bc);
						}
					}
					return (false, null);
				}
				else
				{
					return (false, null);
				}

			}

			private void UpdateUIComponents()
			{
				// The count is taken on the calling thread, and only the visibility change is
				// posted. The accept button is shown only while the adapter holds at least one
				// package.
				var count = FreeAdapter.Items.Count();
				UpdateTotals();
				RoutesActivity.Current.RunOnUiThread(() =>
				{
					FreeScanDeliveryAccept.Visibility = count > 0 ? ViewStates.Visible : ViewStates.Gone;
				});

			}
		}

		/// <summary>
		/// Adapts the visit manager to free scanning. Load checks always pass, unload always
		/// reports success, and saving the visit and acknowledgements does nothing.
		/// </summary>
		public class FreeScannVisitMngr : VisitMngr
		{
			public FreeScannVisitMngr(string name, Android.Content.Context context, JsonVisit pVisit, JsonRoute pSelectedRoute = null, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages = null, IRouteUIPresentation pPresentation = null) : base(name, context, pVisit, pSelectedRoute, pVisitsAndPackages, pPresentation)
			{
			}

			public override bool CheckAllLoadsAreDone(JsonVisit currentUnloadVisit)
			{
				return true;
			}

			public override void SavePVisit()
			{

			}

			protected override void SaveCustomerAcks()
			{

			}

			/// <summary>
			/// The setter ignores assigned values, so reads always return true.
			/// </summary>
			public override bool? UnloadSuccesfull { get => true; set { } }

			/// <summary>
			/// The parcels scanned in the free wizard; it has no planned unload parcels.
			/// </summary>
			internal override int GetScannedCount()
			{
				return this.PFreeScanningPackages?.Count ?? 0;
			}

			public List<ExceptionRequest> FreeExceptions { get; internal set; }

			public FreeExcepsPhase FreeDelivExcepsPhase { get; internal set; }

			public JsonPlace PSelectedPlace { get; internal set; }

			public override void RemoveVisitException()
			{

			}

			internal override void MarkVisitSuccess(bool success)
			{
			}

			internal override void UpdateVisitException(JsonException JException)
			{
				if (this.PVisit.Exceptions == null)
				{
					this.PVisit.Exceptions = [];
				}
				// Exceptions with a null PackageIdent are visit-level. They are all removed before
				// the new one is added, so adding a visit-level exception replaces the previous
				// ones.
				var exceptionsToRemove = this.PVisit.Exceptions.Where(e => e.PackageIdent == null).ToList();
				if (exceptionsToRemove.Count() > 0)
				{
					foreach (var ex in exceptionsToRemove)
					{
						this.PVisit.Exceptions.Remove(ex);
					}

				}

				this.PVisit.Exceptions.Add(JException);
			}

			/// <summary>
			/// Creates the list on first use. FreeDelivExcepsPhase must already be set, because its
			/// adapter is notified right after the add.
			/// </summary>
			internal void AddException(ExceptionRequest ex)
			{
				if (FreeExceptions == null)
				{
					FreeExceptions = [];
				}
				FreeExceptions.Add(ex);
				FreeDelivExcepsPhase.Adapter.NotifyDataSetChanged();
			}

			/// <summary>
			/// Assumes FreeExceptions was already created, normally through AddException.
			/// </summary>
			internal void RemoveFreeDeliveryException(ExceptionRequest item)
			{
				FreeExceptions.Remove(item);
				FreeDelivExcepsPhase.Adapter.NotifyDataSetChanged();
			}

			/// <summary>
			/// Returns the first customer acknowledgement, or null when the visit has none.
			/// </summary>
			internal JsonCustomerAcknowledgement GetSignature()
			{
				if (this.PVisit.CustomerAcknowledgements != null)
				{
					return this.PVisit.CustomerAcknowledgements.FirstOrDefault();
				}
				return null;
			}


		}

		public partial class LoadScanningPhase : Phase, IScannResultUser
		{


			public RecyclerView RecyclerView { get; set; }

			public TextView Totals { get; set; }

			public View LoadCargoView { get; private set; }

			static bool unloadLoadMode = false;

			private RecyclerView recyclerViewStops;
			private RecyclerView.LayoutManager layoutManager;
			private Button buttonScanning;
			private TextView tvScannTotals;
			private List<JsonVisit> visits;

			private ScannResultManager mScanResHndlr;

			private UnitsScanFragment.ScanMode _scanMode;



			public IScannResultUser.UnplannedLoadPkgScheme GetUnplannedLoadScheme()
			{
				// With exactly one visit, scanned unplanned packages are added silently. With zero
				// or several visits, they are dismissed with a notification.
				if (VisitsAndPackages.Count == 1)
				{
					return IScannResultUser.UnplannedLoadPkgScheme.SilentlyAdd;

				}
				else
				{
					return IScannResultUser.UnplannedLoadPkgScheme.DismissWithNotification;
				}
			}

			public LoadScanningPhase(VisitMngr visitMngr, string name, Android.Content.Context context, JsonVisit pVisit, JsonRoute pSelectedRoute, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages, IRouteUIPresentation pPresentation, bool ulMode = false, bool addNxtPrv = false) : base(name, context, addNxtPrv)
			{
				this.VisitMngr = visitMngr;

				// Looks up the drop visits mapped to this load visit by VisitId. The value is null
				// when no mapping entry matches.
				visits = pPresentation.LoadToDropMapping.FirstOrDefault(pair => pair.Key.VisitId == pVisit.VisitId).Value;

				// Duplicates are cleaned once at construction, before any scanning adds to the
				// mapping.
				this.VisitMngr.PLoadVisitsAndPackages = CalvaTo.utils.DuplicateCleaner.CleanDuplicates(this.VisitMngr.PLoadVisitsAndPackages);

				this.PrintBarcodesForDebug();
				// The static Current points to the most recently constructed phase, which replaces
				// any earlier one.
				Current = this;
			}

			public static LoadScanningPhase Current { get; set; }

			public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
			{
				// The load cargo view is inflated only when the layout does not already contain
				// it, so re-instantiating the page does not add it twice.
				if (this.LL.FindViewById(Resource.Id.loadCargoList) == null)
				{
					this.LoadCargoInit(inflater);
				}
			}

			public override void DestroyItem(ViewGroup container, Java.Lang.Object view)
			{
				((ViewGroup)this.LL).RemoveView(this.LoadCargoView);
				((ViewGroup)container).RemoveView(this.LL);
			}
			public override void OnResume()
			{
				this.Refresh();
				this.MAdapter?.NotifyDataSetChanged();
			}

			public override void OnSelected()
			{
				UnitsScanFragment.ShowExceps = false;
			}



			private void ScanningBtn_Click(object? sender, EventArgs e, bool? justResume = null)
			{
				var msg = "Lue kollilappu";
				Action<(string, string)> scanningResult = (pair) =>
				{

					mScanResHndlr.HandleScanResult(pair.Item1, pair.Item2, false, () =>
					{
						// Called only for a code that the scan handler does not recognise. It
						// always shows the toast, but adds the code only when it has the "LPKY"
						// prefix and the scheme is SilentlyAdd.
						Utils.ShowUnknownPkgToast(RoutesActivity.Current, pair.Item1);

						if (GetUnplannedLoadScheme() == IScannResultUser.UnplannedLoadPkgScheme.SilentlyAdd)
						{
							if (pair.Item1.StartsWith("LPKY"))
							{
								AddUnplannedPackage(pair.Item1);
							}
						}
					});
				};
				var terminalUsage = false;
				// A null justResume is treated as false, so a normal button click starts a new
				// scan rather than resuming one.
				var resumeScanner = justResume.HasValue ? justResume.Value : false;
				ScanningManager.StartScan(msg, scanningResult, terminalUsage, null, null, resumeScanner);
			}
		}
	}
}
