/*
 * Finishes an unplanned delivery inside a step-by-step wizard. The summary phase posts a snapshot
 * of the scanned packages to the backend. It turns the response into lists of not-found,
 * signature-requiring and PPA packages, plus optional unit-load details, and reports failures as
 * alerts. The unknown-packages phase lets the driver report or drop packages flagged as unknown
 * and unreported, editing the shared package list and refreshing the shared adapter before moving
 * the wizard on. The exceptions phase inflates its layout and registers itself with a visit
 * manager held in a static property; both view-building phases return early when their views
 * already exist.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using CalvaTo.Adapters;
using CalvaTo.DataModels;
using CalvaTo.NLog;
using Newtonsoft.Json;
using Realms;
using Dialog = Android.App.Dialog;
using static CalvaTo.BackendManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CalvaTo.Fragments
{
	public partial class WizardFragment : FragmentLogger, ViewPager.IOnPageChangeListener
	{
		internal partial class FreeDeliverySummaryPhase : Phase
		{
			/// <summary>
			/// Posts the packages and returns the outcome as a tuple. Success stays false and the
			/// three lists stay empty when the post is cancelled, fails, or the backend reports
			/// non-success. unitLoadInfo is set only when bypassUnitLoad is false and the response
			/// holds an LPKY-prefixed package. bypassReturn tells whether a responseHandler was
			/// given.
			/// </summary>
			internal async Task<(bool success, List<string> notFoundPkgs, List<string> pkgsNeedSignature, List<string> ppaPkgs, RoutesActivity.UnitLoadInfo unitLoadInfo,
				bool 
				bypassReturn)>								PostCodesActions(RoutesActivity.ScannedPackageStatus? status, string nameClarification, string contentType, string autographDataAsBase64String,
																		bool closeScanningView, Action<bool, List<string>, List<string>, List<string>, RoutesActivity.UnitLoadInfo> tryAgainAction = null,
																		Action<bool, List<string>, List<string>, List<string>, RoutesActivity.UnitLoadInfo>  responseHandler = null,
																		bool setCoords = false, bool bypassUnitLoad = true,
																		string deliveryMethodIdent = null, string deliveryPlacementIdent = null, string deliveryDescription = null)
			{
				Utils.Log(Level.INFO, "Starting to post parcel codes");

				// Snapshot of the scanned packages, taken once. The same set is posted, counted in
				// error messages and searched for scan times later.
				var packages      = FreeVisitMngr.PFreeScanningPackages.ToArray();
				var bypassReturn  = responseHandler != null;

				// Kept in shared state so the continuation's error handling can pass the retry
				// callback on.
				PostRetryCallback		  = tryAgainAction;

				var success      = false;
				
				var notFoundPkgs      = new List<string>();
				var pkgsNeedSignature = new List<string>();
				var ppaPkgs           = new List<string>();

				RoutesActivity.UnitLoadInfo unitLoadInfo = null;

				// Shown before posting, whatever the outcome.
				Toast.MakeText(RoutesActivity.Current, Resource.String.off_route, ToastLength.Long).Show();
				
				string sendUnitDateTimeScanned = null;
				
				// Scan time of the first LPKY-prefixed package in the snapshot. When it is
				// non-null it takes precedence over any scan time derived from the response below.
				var lpkyPkg = packages.FirstOrDefault(p => p.PackageIdentity.StartsWith("LPKY"));
				
				if (lpkyPkg != null)
				{
				
					sendUnitDateTimeScanned = lpkyPkg.DateTimeScanned;
				}

				// Drops inline image bytes for images that already have a URI, before the packages
				// are posted.
				ProcessPackagesImgs(packages);

				// The continuation is an async lambda, so ContinueWith yields a task of a task.
				// Unwrap makes the outer await wait for the lambda itself, including its await for
				// the unit load, so the locals it assigns are set before the tuple is returned.
				// The scheduler from the current synchronization context runs the continuation on
				// the caller's context, the same one that shows alerts and closes views.
				await BackendManager.DriverPostParcelStatusAsync(
															packages,
															(int?)status,
															nameClarification,
															contentType,
															autographDataAsBase64String,
															true,
															setCoords,
															deliveryMethodIdent,
															deliveryPlacementIdent,
															deliveryDescription,
															OnRoute,
															FreeVisitMngr.PSelectedPlace?.Id)
									.ContinueWith(async task =>
										{
											// Each outcome branch clears SendingBarcodesToBackend
											// before reporting, so the flag is false again however
											// the post ends.
											if (task.IsCanceled)
											{
												SendingBarcodesToBackend = false;

												Utils.Log(Level.ERROR, nameof(BackendManager) + "." + nameof(BackendManager.DriverPostParcelStatusAsync) + " cancelled.");
												
												HandleScanningBarcodesException(packages, "Yhteysvirhe", "", false, true, PostRetryCallback);
											}
											else if (task.IsFaulted)
											{
												SendingBarcodesToBackend = false;
												
												// Flatten merges nested aggregate exceptions. Every
												// inner exception is logged, but only the first one
												// decides the message shown.
												var innerExceptions = task.Exception.Flatten().InnerExceptions;

												foreach (Exception e in innerExceptions)
												{
													Utils.Log(e);
												}

												var ex = innerExceptions.FirstOrDefault();

												if (ex != null)
												{
													string messageTitle = null; string message = null;
													// A DictionaryExp carries a problem dictionary. When
													// a title key is present, its title and detail
													// become the alert text; otherwise the generic
													// message in HandleScanningBarcodesException is
													// used. A missing detail leaves message null, so
													// only the title is shown.
													if (ex is DictionaryExp)
													{
														Dictionary<string, string> problem = (ex as DictionaryExp).Problem;

														if (problem.ContainsKey("title"))
														{
															problem.TryGetValue("title", out messageTitle);
															problem.TryGetValue("detail", out message);

															HandleScanningBarcodesException(packages, messageTitle, message, false, true, PostRetryCallback);
														}
														else
														{
															HandleScanningBarcodesException(packages,  null, null, false, true, PostRetryCallback);
														}
													}
													else if (ex is HttpRequestException)
													{
														// HTTP failures get a fixed connection-error title
														// with the exception's message as detail. Any other
														// exception type gets a fixed unknown-error title
														// with its own message.
														var httpEx = ex as HttpRequestException;
														messageTitle = "Yhteysvirhe";  message = httpEx.Message;
														HandleScanningBarcodesException(packages, messageTitle , message, false, true, PostRetryCallback);
													}
													else
													{
														messageTitle = "Tuntematon virhe";  message = ex.Message;
														HandleScanningBarcodesException(packages, messageTitle, message, false, true, PostRetryCallback);
													}
												}
											}
											else
											{
												var parcelStatusResponse = task.Result;

												// Only a Success result type counts; any other
												// result ends in the generic failure message below.
												success = parcelStatusResponse.ResultType == DriverBackendResult.ResultTypeEnum.Success;
												
												SendingBarcodesToBackend = false;

												if (success)
												{
													var sendCodes = packages;
													
													var backendMdl = parcelStatusResponse.BackendResponseDataModel;
													
													// The response model is cast to the package-status
													// model; its package list drives every list built
													// below.
													var responsePackages = ((ResponseModelPackageStatus) backendMdl).Packages;

													if (!bypassUnitLoad)
													{
														// Only the first LPKY-prefixed package in the
														// response is treated as the unit load.
														var lpkyPkge = responsePackages.FirstOrDefault(p => p.PackageIdentity.StartsWith("LPKY"));
															
														if (lpkyPkge != null) {
															// GetUnitLoad returns a status code, a model and the
															// raw response. Only the model is used, and it may
															// be null, which the count below covers with ?? 0.
															ResponseModelGetUnitLoad jsonUnitLoadInfo = null;

															(HttpStatusCode code, ResponseModelGetUnitLoad resMdl, HttpResponseMessage responseMessage) ulResp 
																		=  await BackendManager.GetUnitLoad(lpkyPkge.PackageIdentity).ConfigureAwait(true);
																
															jsonUnitLoadInfo  = ulResp.resMdl;
															
															string usedScannTime = null;

															// The LPKY package's own scan time from the snapshot
															// is used when it is non-null. Otherwise the scan
															// time comes from the first response package whose
															// UnitLoadIdent names this unit load, looked up by
															// identity in the sent codes.
															if (sendUnitDateTimeScanned != null)
															{
																usedScannTime = sendUnitDateTimeScanned;
															}
															else
															{
																
																var linkedPkg = responsePackages.FirstOrDefault(rp =>  rp.UnitLoadIdent == lpkyPkge.PackageIdentity);
																
																if (linkedPkg != null)
																{
																	usedScannTime = sendCodes.FirstOrDefault(sc => sc.PackageIdentity ==  linkedPkg.PackageIdentity).DateTimeScanned;
																}
															}

															// PackageCount takes the larger of the two reported
															// attached counts. For example, 3 from the status
															// response and 5 from the unit-load lookup give 5,
															// and a null lookup model gives max(3, 0) = 3.
															// SendCodes pairs each posted identity with its
															// package.
															unitLoadInfo
																= new RoutesActivity.UnitLoadInfo 
																  {
																	  UnitLoadCode   = lpkyPkge.PackageIdentity,
																	  PackageCount   = Enumerable.Max(new List<int> {lpkyPkge.AttachedParcelCount, jsonUnitLoadInfo?.attachedParcelCount ?? 0}),
																	  UnitLoadJson   = jsonUnitLoadInfo, 
																	  SendCodes      = sendCodes.Select(s => (s.PackageIdentity, s)).ToList(),
																	  ScannTime      = usedScannTime, 
																	  ReqSign        = lpkyPkge.RequiresSignature,
																  };
														}
													}
													
													// OrderExists must be explicitly false; null does
													// not count as not found. Packages with OrderExists
													// false, null and true yield only the first.
													// LPKY-prefixed identities are left out of this list
													// and the signature list, but the PPA list keeps
													// them.
													notFoundPkgs =	 responsePackages.Where(p => p.OrderExists != null && p.OrderExists == false && !p.PackageIdentity.StartsWith("LPKY")).Select(p => p.PackageIdentity).ToList();
													pkgsNeedSignature = responsePackages.Where(p => p.RequiresSignature && !p.PackageIdentity.StartsWith("LPKY")).Select(p => p.PackageIdentity).ToList();
													ppaPkgs = responsePackages.Where(p => p.CargoName == "PPA").Select(p => p.PackageIdentity).ToList();

													// The handler receives the results before the
													// scanning view is closed and the confirmation alert
													// is shown.
													responseHandler?.Invoke(success, notFoundPkgs, pkgsNeedSignature, ppaPkgs, unitLoadInfo);

													ScanningManager.TryCloseScanningFragment();

													Utils.ShowAlert("Tiedot lähetettiin.");
												}
												else
												{
													// SendingBarcodesToBackend was cleared above, so
													// this passes false. With no title, the
													// id_send_failed text with the package count is
													// shown.
													HandleScanningBarcodesException(packages, null, null, false, SendingBarcodesToBackend, PostRetryCallback);
												}
											}
										},
										TaskScheduler.FromCurrentSynchronizationContext()
										)
									.Unwrap()
									.ConfigureAwait(true);

				return (success, notFoundPkgs, pkgsNeedSignature, ppaPkgs, unitLoadInfo, bypassReturn);
			}

			/// <summary>
			/// Clears imageData on each image that has an ImageUri; packages whose image list is
			/// null are skipped.
			/// </summary>
			private void ProcessPackagesImgs(Package[] packages)
			{
				foreach (var pkg in packages)
				{
					if (pkg.images != null)
					{
						foreach (var img in pkg.images)
						{
							if (img.ImageUri != null)
							{
								img.imageData = null;
							}
						}
					}
				}
			}

			/// <summary>
			/// Chooses one alert in priority order. A non-blank title wins: it is shown alone when
			/// the message is blank, or as title, a space, then the message. Next come the HTTP
			/// flag and then the backend flag, each showing a resource text formatted with the
			/// package count; otherwise a generic send-failed text is shown. For example, title "X"
			/// with message "  " shows "X". Any exception while building or showing the alert is
			/// logged with its stack trace and inner message and is not rethrown.
			/// </summary>
			private void HandleScanningBarcodesException(Package[] packages, string messageTitle = null, string message = null, bool isHttpRequestException = false, bool isBackendRelatedException = true,
														 Action<bool, List<string>, List<string>, List<string>, RoutesActivity.UnitLoadInfo> retryHandler = null, 
														 RoutesActivity.UnitLoadInfo unitMdl = null)
			{
				try
				{
					if (!string.IsNullOrWhiteSpace(messageTitle))
					{
						var msgBuilder = string.IsNullOrWhiteSpace(message) ? (messageTitle ?? "") : messageTitle + " " + message;

						ShowMessage(msgBuilder, ScanningManager.InfoMessageType.Error);
					}
					else if (isHttpRequestException)
					{
						ShowMessage($"{string.Format(RoutesActivity.Current.GetString(Resource.String.failed_to_send_data), packages.Length)} Yritä uudelleen.", ScanningManager.InfoMessageType.Error);
					}
					else if (isBackendRelatedException)
					{
						ShowMessage($"{string.Format(RoutesActivity.Current.GetString(Resource.String.could_not_send_data), packages.Length)} Yritä uudelleen.", ScanningManager.InfoMessageType.Error);
					}
					else
					{
						ShowMessage($"{string.Format(RoutesActivity.Current.GetString(Resource.String.id_send_failed), packages.Length)} Yritä uudelleen.", ScanningManager.InfoMessageType.Error);
					}
				}
				catch (Exception e)
				{
					var innerExceptionMessage = e.InnerException?.Message ?? string.Empty;

					Utils.Log(Level.ERROR, $"Exception in {nameof(RoutesActivity)}.{nameof(HandleScanningBarcodesException)}() : {e.Message} {e.StackTrace} {innerExceptionMessage}");
				}
			}
			
			/// <summary>
			/// Shows the message as an alert on the current routes activity.
			/// </summary>
			private void ShowMessage(string msg, ScanningManager.InfoMessageType error)
			{
				Utils.ShowAlert(msg, RoutesActivity.Current);
			}
		}

		/// <summary>
		/// Wizard page acting on the scanning phase's packages flagged UnknownUnreported: it either
		/// reports them through the reporting flow or removes them, then advances the wizard.
		/// </summary>
		internal class FreeDeliveryUnknownPkgsPhase : Phase
		{
			public FreeDeliveryUnknownPkgsPhase(FreeScanningPhase freeDeliveryScanningPhase, string name, Context context, bool addNxtPrev = false) : base(name, context,
																																						  addNxtPrev)
			{
				FreeDeliveryScanningPhase = freeDeliveryScanningPhase;
			}

			public FreeScanningPhase FreeDeliveryScanningPhase { get; }
			public TextView          InfoTv { get; private set; }

			public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
			{
				// The tag marks the info view. If it is already in LL, the page was built before,
				// and building again would add duplicate views and click handlers.
				if (LL.FindViewWithTag("infoTv") != null)
				{
					return;
				}

				InfoTv = new TextView(Current.Activity);
				InfoTv.Tag = "infoTv";
				InfoTv.SetTextSize(ComplexUnitType.Sp, 18);
				InfoTv.Text = "Tuntemattomia kolleja. Ilmoita tai hylkää tuntemattomat kollit";
				// -1 and -2 are Android's match-parent and wrap-content values: full width, with
				// height fitting the content.
				InfoTv.LayoutParameters = new ViewGroup.LayoutParams(-1, -2);

				var reportButton = new Button(Current.Activity);
				reportButton.Text = "Ilmoita kollit";
				reportButton.LayoutParameters = new ViewGroup.LayoutParams(-1, -2);
				reportButton.Click += ReportPkgsBtn_Click;

				var removeButton = new Button(Current.Activity);
				removeButton.Text = "Hylkää tuntemattomat";
				removeButton.LayoutParameters = new ViewGroup.LayoutParams(-1, -2);
				removeButton.Click += RemovePkgsBtn_Click;

				LL.AddView(InfoTv);
				LL.AddView(reportButton);
				LL.AddView(removeButton);
			}

			private void ReportPkgsBtn_Click(object sender, EventArgs e)
			{
				// A lazy query, materialized once into the barcode list handed to the reporting
				// flow.
				var pkgsToReport = FreeDeliveryScanningPhase.MPackages.Where(p => p.UnknownUnreported);
				var barcodes     = pkgsToReport.Select(p => p.PackageIdentity).ToList();

				// The first callback drops a package the reporting flow removes. The second swaps
				// in the package the flow returns, flagged as needing a signature, in place of the
				// matching original, whose fetched info it keeps. Both callbacks refresh the shared
				// adapter.
				new RoutesActivity.BarcodeReporting(RoutesActivity.CurrentRoutesAct, remBarcode =>
					{
						//Remove item from list

						var barcodeToRemove = FreeDeliveryScanningPhase.MPackages.FirstOrDefault(p => p.PackageIdentity == remBarcode);

						FreeDeliveryScanningPhase.MPackages.Remove(barcodeToRemove);

						FreeScanningPhase.FreeAdapter.NotifyDataSetChanged();
					}, barcodePkg =>
					{
						barcodePkg.AutographNecessary = true;

						var originalPkg = FreeDeliveryScanningPhase.MPackages.FirstOrDefault(p => p.PackageIdentity == barcodePkg.PackageIdentity);

						FreeDeliveryScanningPhase.MPackages.Remove(originalPkg);
						// When no original matched, originalPkg is null and FetchedInfo becomes
						// null.
						barcodePkg.FetchedInfo = originalPkg?.FetchedInfo;

						FreeDeliveryScanningPhase.MPackages.Add(barcodePkg);

						FreeScanningPhase.FreeAdapter.NotifyDataSetChanged();
					}).ReportUnknownPkgs(barcodes, RoutesActivity.FreeScanImageCaptureRequestCode, () =>
				{
					//Success
					RoutesActivity.CurrentRoutesAct.doingReportHandling = false;

					var questFrag = RoutesActivity.CurrentRoutesAct.SupportFragmentManager.FindFragmentByTag("questionFragment");

					((QuestionFragment)questFrag)?.Dismiss();

					// Reached after a successful report, once the report-handling flag is cleared
					// and any open question dialog is dismissed; the wizard then moves to the next
					// page.
					InfoTv.Text = "Tuntemattomat ilmoitettu";

					//Go to next page in ViewPager
					Current.Next();
				}, b => RoutesActivity.CurrentRoutesAct.BackButtonHandling(string.Join(", ", barcodes.ToArray())), true);
			}

			private void RemovePkgsBtn_Click(object sender, EventArgs e)
			{
				// ToList takes a snapshot first, so removing from MPackages does not alter the
				// sequence being enumerated. Every unknown unreported package is dropped without
				// being reported.
				foreach (var p in FreeDeliveryScanningPhase.MPackages.Where(p => p.UnknownUnreported).ToList())
				{
					FreeDeliveryScanningPhase.MPackages.Remove(p);
				}

				FreeScanningPhase.FreeAdapter.NotifyDataSetChanged();

				InfoTv.Text = "Tuntemattomat kollit hylätty";

				Current.Next();
			}
		}

		public partial class FreeExcepsPhase : Phase
		{
			/// <summary>
			/// Registers this phase as the visit manager's exceptions phase. FreeVisitMngr and
			/// Status are static, so each new instance replaces them for every instance.
			/// </summary>
			public FreeExcepsPhase(FreeScannVisitMngr visitMngr, string name, string info, Context context, bool addNxtPrev = false, RoutesActivity.ScannedPackageStatus status = RoutesActivity.ScannedPackageStatus.NotSet) : base(name, context,
																																																						  addNxtPrev)
			{
				FreeVisitMngr     = visitMngr;
				InfoTxt           = info;
				Status            = status;
				FreeVisitMngr.FreeDelivExcepsPhase = this;
				
			}

			public static FreeScannVisitMngr FreeVisitMngr { get; private set; }

			public string                          InfoTxt          { get; }
			public View                            View             { get; private set; }
			public LinearLayout                    BottomControls   { get; set; }
			public EditText                        EditTextAdditionalInfo { get; set; }
			public LinearLayout                    AddInfoLayout          { get; set; }
			public Button                          Ready            { get; set; }
			public LinearLayout                    TopControls      { get; set; }
			public TextView                        Info             { get; set; }
			public Button                          Btn1             { get; set; }
			public Button                          Btn2             { get; set; }
			public ScrollView                      ScrollView1      { get; set; }
			public RecyclerView                    RecycleView      { get; set; }
			public TextView                        RecyclerTitle    { get; set; }
			public static RoutesActivity.ScannedPackageStatus Status { get; set; }

			public GenericAdapter<ExceptionRequest, JFExceptionViewHolder> Adapter { get; private set; }

			public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
			{
				//avoid double instantiation
				if (LL.FindViewById(Resource.Id.bottom_controls) != null)
				{
					return;
				}

				// Inflated without a parent and added to LL only at the end, after every child
				// view is found and configured.
				View              = inflater.Inflate(Resource.Layout.wizard_exceptions_phase, null);
				BottomControls    = View.FindViewById<LinearLayout>(Resource.Id.bottom_controls);
				EditTextAdditionalInfo = View.FindViewById<EditText>(Resource.Id.editTextAdditionalInfo);
				// The additional-info input and its layout start hidden.
				EditTextAdditionalInfo.Visibility = ViewStates.Gone;
				AddInfoLayout          = View.FindViewById<LinearLayout>(Resource.Id.addInfoLayout);
				AddInfoLayout.Visibility          = ViewStates.Gone;
				Ready             = View.FindViewById<Button>(Resource.Id.ready);
				TopControls       = View.FindViewById<LinearLayout>(Resource.Id.top_controls);
				Info              = View.FindViewById<TextView>(Resource.Id.info);
				Btn1              = View.FindViewById<Button>(Resource.Id.btn1);
				Btn2              = View.FindViewById<Button>(Resource.Id.btn2);
				ScrollView1       = View.FindViewById<ScrollView>(Resource.Id.scrollView1);
				RecycleView       = View.FindViewById<RecyclerView>(Resource.Id.DOEsToSend);
				// Adds vertical dividers between list rows.
				RecycleView.AddItemDecoration(new DividerItemDecoration(Current.Activity, DividerItemDecoration.Vertical));
				RecyclerTitle     = View.FindViewById<TextView>(Resource.Id.DOERecyclerTitle);
				RecyclerTitle.Visibility = ViewStates.Visible;
				RecyclerTitle.Visibility = ViewStates.Gone;

				Info.Text    = InfoTxt;
				Btn1.Text    = "Kollit";
				Btn2.Text    = "Lisää poikkeama";
				// Only the add-exception button starts visible; its click handler is attached
				// after the list is set up, and the Ready button is hidden too.
				Btn1.Visibility = ViewStates.Gone;
				Btn2.Visibility = ViewStates.Visible;

				SetupRecyclerView();

				Btn2.Click += InputException_Click;

				Ready.Visibility = ViewStates.Gone;

				LL.AddView(View);
			}
		}
	}
}
