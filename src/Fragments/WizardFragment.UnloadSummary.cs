/*
 * Implements two wizard pages for the unloading part of a visit. UnloadScanningPhase handles
 * scanner callbacks through IScannResultUser. Reported unknown barcodes and barcodes that are on
 * the route become unplanned JsonPlannedPackage records marked unload-scanned. Each one is
 * registered with RouteScanNeed, saved on the database manager's handler, and then the totals text
 * and package list are redrawn. UnloadSummaryPhase builds a summary text from the visit reloaded
 * from the database, and its Ready button runs a chain of checks before confirming the unload and
 * reporting the place as visited. Both pages work on the same visit through VisitMngr, so the
 * summary reads the scan flags that the scanning page sets.
 */
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using Java.Lang;
using CalvaTo.DataModels;
using CalvaTo.NLog;
using CalvaTo.Managers;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static Android.Views.ViewGroup;
using R = CalvaTo.Resource;
using Task = System.Threading.Tasks.Task;
using Android.Content;
using AndroidX.Fragment.App;
using CalvaTo.Fragments;
using AlertDialog = Android.App.AlertDialog;
using Android.Widget;
using static Android.OS.Build;
using Android.Views;
using static Android.Graphics.Bitmap;
using static System.Net.Mime.MediaTypeNames;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;
using FragmentTransaction = AndroidX.Fragment.App.FragmentTransaction;
using static Android.App.AlertDialog;
using static CalvaTo.Managers.EnumManager.ExceptionContext;
using static System.Net.WebRequestMethods;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Drawing.Printing;
using System.Net.Mail;
using static System.Net.Mail.MailMessage;
using static Android.Graphics.Bitmap.CompressFormat;
using static CalvaTo.Fragments.UnloadCargoFragment;
using static CalvaTo.Managers.EnumManager;
using static CalvaTo.UnitsScanFragment;
using static CalvaTo.RequestModelPackageStatus;
using CalvaTo.Managers;
using static Newtonsoft.Json.JsonConvert;
using static CalvaTo.Utils;

namespace CalvaTo.Fragments
{
    public partial class WizardFragment : FragmentLogger, ViewPager.IOnPageChangeListener
    {


        internal partial class UnloadScanningPhase : VisitPhase, IScannResultUser
        {
            /// <summary>
            /// Explicit interface member that forwards to the public Refresh, so the scanner can
            /// redraw the totals and the list after a result.
            /// </summary>
            void IScannResultUser.Refresh()
            {
                this.Refresh();
            }

            /// <summary>
            /// Hands control back to the scanner through ResumeScanningIfNotRunning; nothing is
            /// recorded for the scan.
            /// </summary>
            void IScannResultUser.ScannAgainActions()
            {
                this.ResumeScanningIfNotRunning();
            }

            /// <summary>
            /// Reports a barcode that matched no package. A successfully reported package comes
            /// back through the second callback and is added as unplanned. Whether the report
            /// succeeds or is rejected, scanning is resumed afterwards.
            /// </summary>
            void IScannResultUser.InformUnknownPackageActions(string barcode)
            {

                // The reporter takes a list of barcodes, so the single barcode is wrapped in a
                // one-element list.
                var barcodesArray = new List<string>
                {
                    barcode
                };

                // The first callback does nothing with a removed barcode; the second turns each
                // reported package into an unplanned package via AddReportedBarcode.
                var reporter = new RoutesActivity.BarcodeReporting((RoutesActivity)RoutesActivity.Current, 
                    (remBarcode) => { },
                    barcodePkg =>
                    {
                        // Only the first image is used; with no images the null-conditional chain
                        // passes null for the description, the data and the content type.
                        var image = barcodePkg.images?.FirstOrDefault();
                        this.AddReportedBarcode(barcodePkg.PackageIdentity, image?.description, image?.imageData.Base64, image?.imageData.h.ContentType);
                    }
                );

                // The success callback only resumes scanning; the rejection callback also shows a
                // toast with the rejected codes and returns false.
                reporter.ReportUnknownPkgs(barcodesArray, RoutesActivity.UnloadScanImageCaptureRequestCode, () => {
                    this.ResumeScanningIfNotRunning();
                }, (codesStr) => {
                    Toast.MakeText(WizardFragment.Current.Activity, $"Luenta hylättiin ({codesStr})", ToastLength.Long).Show();
                    this.ResumeScanningIfNotRunning();
                        return false;
                }, false);
            }

            /// <summary>
            /// Creates an unplanned drop package for this visit that is already marked
            /// unload-scanned, with the localized "unknown" string as cargo name and one image
            /// built from the arguments. The package is saved and the view refreshed only if
            /// RouteScanNeed accepts it.
            /// </summary>
            public void AddReportedBarcode(string barcode, string additionalText, string base64tagImg, string contentType)
            {
                // Unlike the package built in OnRouteOnPlaceActions, this one sets DropVisitId and
                // DifferentRoute false.
                var unplanned = new JsonPlannedPackage()
                {
                    PackageIdentity = barcode,
                    Unplanned = true,
                    DropVisitId = this.Visit.VisitId,
                    DifferentRoute = false,
                    UnloadScanned = true,
                    CargoName = WizardFragment.Current.Resources.GetString(R.String.unknown),
                    Task = "drop",
                    Images = new List<RequestModelPackageStatus.Image>
                    { 
                        new RequestModelPackageStatus.Image
                        {
                            // The Image object is added even when every image argument is null.
                            description = additionalText,
                            imageData = new RequestModelPackageStatus.ImageData
                            {
                                Base64 = base64tagImg,
                                h = new RequestModelPackageStatus.H
                                {
                                    ContentType = contentType
                                }
                            }
                        }
                    }
                };


                // When MarkAndAddUnplannedScanned returns false, nothing is saved and the view is
                // not refreshed.
                if (RouteScanNeed.Instance.MarkAndAddUnplannedScanned(unplanned, this.Visit, UnitsScanFragment.ScanMode.Unload))
                {
                    var dbMngr = DatabaseManager.GetDatabaseManager();
                    // The save is posted to the database manager's handler, so it may run after
                    // this method returns; Refresh below reads in-memory state rather than waiting
                    // for the save.
                    dbMngr.Handler.Post(() =>
                    {
                        dbMngr.SaveNewUnplannedPackageOnVisit(unplanned, this.Visit);
                    });

                    this.Refresh();
                }
            }

            /// <summary>
            /// A barcode reported as belonging to a different place only resumes scanning; no
            /// package is created.
            /// </summary>
            void IScannResultUser.OnRouteDifferentPlaceActions()
            {
                this.ResumeScanningIfNotRunning();

            }

            /// <summary>
            /// Stores and returns the mode set by the scanner; the unload handlers here pass
            /// ScanMode.Unload to RouteScanNeed directly, whatever this value is.
            /// </summary>
            UnitsScanFragment.ScanMode IScannResultUser.ScanMode
            {
                get
                {
                    return _scanMode;
                }
                set
                {
                    _scanMode = value;
                }
            }

            /// <summary>
            /// Records the barcode as an unplanned package with DifferentRoute true, the drop task
            /// and the unload-scanned flag. Scanning resumes at the end whether or not
            /// RouteScanNeed accepted it.
            /// </summary>
            void IScannResultUser.OnRouteOnPlaceActions(string barcode)
            {

                var unplanned = new JsonPlannedPackage
                    { PackageIdentity = barcode, DifferentRoute = true, Unplanned = true};

                unplanned.UnloadScanned = true;
                // Looks up the same R.String.unknown text as AddReportedBarcode, here through the
                // activity's resources.
                unplanned.CargoName = WizardFragment.Current.Activity.Resources.GetString(R.String.unknown);
                unplanned.Task = "drop";

                // Same accept, save, refresh sequence as AddReportedBarcode.
                if (RouteScanNeed.Instance.MarkAndAddUnplannedScanned(unplanned, this.Visit, UnitsScanFragment.ScanMode.Unload))
                {
                    var dbMngr = DatabaseManager.GetDatabaseManager();
                    dbMngr.Handler.Post(() =>
                    {
                        dbMngr.SaveNewUnplannedPackageOnVisit(unplanned, this.Visit);
                    });

                    this.Refresh();
                }

                // Runs on both paths, so a refused package still lets scanning go on.
                this.ResumeScanningIfNotRunning();
            }

            /// <summary>
            /// Rebuilds the totals text. It counts planned unload packages that have a cargo name
            /// and identity, and how many of those are unload-scanned. It also counts unplanned
            /// scanned packages whose identity starts with "LPKY", and unplanned packages without
            /// that prefix whether scanned or not. It then refreshes the list.
            /// </summary>
            public virtual void Refresh()
            {
                
                // Totals is the text view. While it is null, Refresh does nothing, including the
                // recycler refresh at its end.
                if (Totals == null) return;

                // Unplanned packages are excluded, so the first two numbers only reflect the plan.
                var pkgsDropsCount = this.VisitMngr.PUnloadVisitPackages.Where(pp => pp.CargoName != null && pp.PackageIdentity != null && !pp.Unplanned).Count();

                var unloadScannedCount = this.VisitMngr.PUnloadVisitPackages.Where(pp => pp.CargoName != null && pp.PackageIdentity != null && !pp.Unplanned && pp.UnloadScanned)
                    .Count();

                var unplannedPkgs = Visit.Packages?.Where(p => p.UnloadScanned && p.Unplanned && p.PackageIdentity.StartsWith("LPKY"))?.Count();

                var unplannedOverFlowPkgs = Visit.Packages?.Where(p => p.Unplanned && !p.PackageIdentity.StartsWith("LPKY"))?.Count();

                // Example: 8 planned, 5 scanned, 2 unplanned without the prefix and 1 prefixed
                // scanned gives "5/8 (2)", followed by a second line ending in "1/0". The PPA note
                // may follow.
                if (unplannedOverFlowPkgs == 0)
                {
                    if (unplannedPkgs == 0)
                    {
                        Totals.Text = $"{unloadScannedCount}/{pkgsDropsCount}";
                    }
                    else
                    {

                        Totals.Text = $"{unloadScannedCount}/{pkgsDropsCount}\n" +
                            $"Suunnittelematon kuljetusyksikköluenta {unplannedPkgs}/0";

                        // The PPA note is added only in branches where a prefixed unplanned
                        // package was scanned.
                        PPATextNotification(Totals);
                    }
                }
                else
                {
                    if (unplannedPkgs == 0)
                    {
                        Totals.Text = $"{unloadScannedCount}/{pkgsDropsCount} ({unplannedOverFlowPkgs})";
                    }
                    else
                    {
                        Totals.Text = $"{unloadScannedCount}/{pkgsDropsCount} ({unplannedOverFlowPkgs})\n" +
                            $"Suunnittelematon kuljetusyksikköluenta {unplannedPkgs}/0";

                        PPATextNotification(Totals);
                    }
                }

                // Runs after the text is set, so the list and totals come from the same package
                // state.
                RefreshRecyclerAdapter();
            }

            /// <summary>
            /// Refresh already ends by refreshing the adapter when Totals exists. The extra call
            /// also covers the case where Totals is null and Refresh returned early.
            /// </summary>
            public override void OnResume()
            {
                Refresh();
                RefreshRecyclerAdapter();
                base.OnResume();
            }

            /// <summary>
            /// Passes VisitMngr.GetAllPkgs to the adapter, regroups the products and notifies the
            /// change. Nothing happens while the adapter is null.
            /// </summary>
            void RefreshRecyclerAdapter()
            {
                List<JsonPlannedPackage> allpkgs = this.VisitMngr.GetAllPkgs();

                if (recyclerAdapter != null)
                {
                    recyclerAdapter.SetPackages(allpkgs);
                    recyclerAdapter.UpdateProductGroups();
                    recyclerAdapter.NotifyDataSetChanged();
                    // Invalidate asks the RecyclerView to redraw after the data-set change.
                    RecycleViewPackages.Invalidate();
                }
            }

            /// <summary>
            /// Appends a line when any unload package has the cargo name "PPA", matched
            /// case-sensitively by Equals. Packages with a null cargo name are filtered out first,
            /// so Equals is never called on null.
            /// </summary>
            private void PPATextNotification(TextView tvScannTotals)
            {
                if (VisitMngr.PUnloadVisitPackages.Where(p => p.CargoName != null).Any(p => p.CargoName.Equals("PPA")))
                {
                    tvScannTotals.Text += "\n(Ei välitetä ylivuodossa)";
                }
            }

            /// <summary>
            /// Asks RouteScanNeed whether this identity still needs an unload scan for this visit.
            /// Visit.VisitId must have a value, or .Value throws InvalidOperationException.
            /// </summary>
            private bool PkgNeedsUnloadScanning(string packIdent) 
            {
                return RouteScanNeed.Instance.PkgNeedsScanning(UnitsScanFragment.ScanMode.Unload, packIdent, Visit.VisitId.Value);
            }
        }

        internal partial class UnloadSummaryPhase : Phase
        {

            /// <summary>
            /// Static, so one mode is shared by every instance; ReturnToSign makes Ready go to the
            /// signature step instead of finishing the unload.
            /// </summary>
            public static DoneButtonMode UnloadDoneButtonMode { get; set; }

            /// <summary>
            /// Passes the manager's Context and the next/previous flag to Phase, and keeps the
            /// manager for all summary queries and checks.
            /// </summary>
            public UnloadSummaryPhase(VisitMngr visitMngr, string name, bool addNxtPrev = false) : base(name, visitMngr.Context, addNxtPrev)
            { this.VisitMngr = visitMngr; }


            /// <summary>
            /// The view properties are assigned in UnloadSummaryInit and stay null until
            /// OnInstantiateItem first runs.
            /// </summary>
            public View SummaryLayout { get; private set; }
            public TextView TextViewSummary { get; set; } = null;

            public Button BtnYes { get; private set; }

            public Button BtnNo { get; private set; }

            public Button BtnReady { get; private set; }
            public VisitMngr VisitMngr { get; }
            public JsonVisit loadVisit { get; private set; }
            public JsonRoute selectedRoute { get; }
            public List<JsonVisit> visits { get; }
            public LayoutInflater Inflater { get; private set; }

            /// <summary>
            /// Detaches the summary layout from LL and LL from the pager container. Afterwards LL
            /// no longer holds btnReady, so the next OnInstantiateItem inflates and wires a fresh
            /// layout.
            /// </summary>
            public override void DestroyItem(ViewGroup container, Java.Lang.Object view)
            { 
                LL.RemoveView(SummaryLayout);
                container.RemoveView(LL);
            }

            public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
            {
                
                // If LL already has the Ready button, the layout and its click handlers are in
                // place; inflating again would add a second layout and attach the handlers twice.
                if (LL.FindViewById(R.Id.btnReady) != null) return;
               
                Inflater = inflater;

                UnloadSummaryInit(inflater);
            }

            /// <summary>
            /// The visit is reloaded from the database each time this tab is shown. This lets the
            /// summary reflect changes made on the earlier tabs.
            /// </summary>
            public override void OnSelected()
            {
                
                // Runs the base selection behaviour before the visit is replaced.
                base.OnSelected();

                this.VisitMngr.PVisit = DatabaseManager.GetDatabaseManager().GetLatestVisitData(this.VisitMngr.PVisit);

                // SetUpSummaryData reloads the visit once more and rebuilds the text on the UI
                // thread.
                SetUpSummaryData();
            }

            /// <summary>
            /// Inflates the summary layout into LL, looks up its buttons and text view, hides the
            /// pager's Next button and wires the handlers. It then builds the first summary after a
            /// short delay.
            /// </summary>
            private void UnloadSummaryInit(LayoutInflater inflater)
            {
                this.SummaryLayout = inflater.Inflate(R.Layout.unload_sites_summary_frag, null);
                LL.AddView(this.SummaryLayout);
                this.BtnYes = this.SummaryLayout.FindViewById<Button>(R.Id.buttonYes);
                this.BtnNo = this.SummaryLayout.FindViewById<Button>(R.Id.buttonNo);
                this.BtnReady = this.SummaryLayout.FindViewById<Button>(R.Id.btnReady);
                this.TextViewSummary = this.SummaryLayout.FindViewById<TextView>(R.Id.textViewSummary);

                //summary tab
                var btnNext = LL.FindViewWithTag("NextButtonTag");
                // FindViewWithTag returns null when no view has that tag; then nothing is hidden.
                if (btnNext != null) btnNext.Visibility = ViewStates.Invisible;

                // Each Yes/No click resets the colours again and then marks the clicked button
                // light green, so only one of them is highlighted at a time.
                ButtonsToGray();

                this.BtnYes.Click += (s, e) =>
                {
                    ButtonsToGray();
                    ((Button)s).SetBackgroundColor(Android.Graphics.Color.LightGreen);

                    // Yes also starts the signature activity; No only changes the colours.
                    RunSignatureActivity();


                };

                this.BtnNo.Click += (s, e) =>
                {
                    ButtonsToGray();
                    ((Button)s).SetBackgroundColor(Android.Graphics.Color.LightGreen);
                };


                this.BtnReady.Click += BtnReady_Click;

                // In browsing mode Ready starts disabled; even if it were clicked, BtnReady_Click
                // only navigates back in that mode.
                if (SelectedRouteFragment.BrowsingMode) BtnReady.Enabled = false;

                // The first summary is built on a thread-pool task after 300 ms. SetUpSummaryData
                // does its database reads off the UI thread and only posts the text assignment
                // back to it.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(300);
                    SetUpSummaryData();
                });
            }

            /// <summary>
            /// Reloads the visit, refreshes delivery confirmation data and picks one of three texts
            /// by UnloadSuccesfull. True gives counts plus delivery type and place, false gives the
            /// visit exception details, and null asks the user to choose.
            /// </summary>
            private void SetUpSummaryData()
            {
                this.VisitMngr.PVisit = DatabaseManager.GetDatabaseManager().GetLatestVisitData(this.VisitMngr.PVisit);

                
                this.VisitMngr.SetUnloadDeliveryConfsByVisit();

                // Packages without an identity and unit-load barcodes are left out of both counts.
                // Example: 10 unload packages with 2 unit loads and 6 of the other 8 scanned gives
                // "6/8".
                var correctPkgCount = this.VisitMngr.PUnloadVisitPackages
                    .Where(pkg => pkg.PackageIdentity != null && !Utils.IsUnitloadBarcode(pkg.PackageIdentity) && pkg.UnloadScanned).Count();

                var totalPkgCount = this.VisitMngr.PUnloadVisitPackages
                    .Where(pkg => pkg.PackageIdentity != null && !Utils.IsUnitloadBarcode(pkg.PackageIdentity)).Count();

                // Counted on PVisit.Packages rather than on PUnloadVisitPackages. The result is
                // null when Packages is null.
                var unplannedCount = this.VisitMngr.PVisit.Packages?.Where(p => p.Unplanned)?.Count();

                var subExecsAmount = this.VisitMngr.PUnloadVisitPackages.SelectMany(p => p.Exceptions);

                // Only exceptions tied to a package identity are counted; a null exception list
                // gives 0.
                var jsonExecsCount = this.VisitMngr.PVisit.Exceptions?.Where(e => e.PackageIdent != null)?.Count() ?? 0;

                string txt = string.Empty;

                

                if (this.VisitMngr.UnloadSuccesfull == true)
                {
                    // A missing delivery type shows a fixed notice. The place line shows its
                    // missing notice only when the delivery type object requires placement, and is
                    // otherwise empty.
                    var deliveryType = !string.IsNullOrWhiteSpace(this.VisitMngr.UnloadDeliveryType) ?
                    $"Toimitustapa:\n{this.VisitMngr.UnloadDeliveryType}" : "Toimitustapa puuttuu";

                    var needsPlacement = false;
                    if (this.VisitMngr.UnloadDeliveryTypeObj != null) needsPlacement = this.VisitMngr.UnloadDeliveryTypeObj.needPlacement;

                    var deliveryPlace = !string.IsNullOrWhiteSpace(this.VisitMngr.UnloadDeliveryPlaceType) ?
                    $"Jättöpaikka:\n{this.VisitMngr.UnloadDeliveryPlaceType}" : (needsPlacement ? "Jättöpaikka puuttuu" : "");

                    txt = $"Suunniteltuja kolleja skannattu: {correctPkgCount}/{totalPkgCount} \n\n" +
                    $"Suunnittelemattomia kolleja: {unplannedCount}\n\n" +
                    $"Poikkeamia: {jsonExecsCount}\n\n" +
                    $"{deliveryType}\n\n" +
                    $"{deliveryPlace}\n\n";
                    
                    // NeedsPlannedScannings decides whether the outstanding line appears; the
                    // count comes from the list GetStillNeededScans returns.
                    var scanRequired = RouteScanNeed.Instance.NeedsPlannedScannings(this.VisitMngr.PVisit, ScanMode.Unload);
                    var scansNeeded = RouteScanNeed.Instance.GetStillNeededScans(this.VisitMngr.PVisit, ScanMode.Unload);

                    if (scanRequired)
                    {
                        txt += $"\n\nScannauksia/poikkeamia puuttuu: {scansNeeded.Count}\n\n";
                    }

                }
                else if (this.VisitMngr.UnloadSuccesfull == false)
                {
                    // The two context flags are combined with bitwise OR; the call returns the
                    // description, the visit exception and its last sub-exception.
                    var (unloadVisitExceptionDesc, jsonException, lastSubException) = this.VisitMngr.GetVisitExceptionDesc(FOR_ROUTE_VISIT | FOR_DROP);

                    // Unlike the success branch, this counts every package from GetAllPkgs that
                    // has an identity, unit loads and unplanned ones included.
                    var totalPkgCounts = this.VisitMngr.GetAllPkgs().Where(p => p.PackageIdentity != null).Count();

                    if (unloadVisitExceptionDesc != null)
                    {

                        var (jsonException2Ok, jsonException2WrongText) = this.VisitMngr.CheckVisitExceptionCorrect();

                        // Sub-exception code "2030" without a next-attempt date text shows only a
                        // prompt to pick the date on the previous tab. This is the same condition
                        // on which CheckValidReceiverWantsAnotherDeliveryDate blocks Ready.
                        if(lastSubException.Code == "2030" 
                            && string.IsNullOrWhiteSpace(jsonException.NextAttemptDateTxt))
                        {
                            txt = $"Valitse toimituspäivämäärä edellisellä välilehdellä, \n\n" +
                                $"{unloadVisitExceptionDesc}";
                        }
                        else
                        {
                            txt = $"{unloadVisitExceptionDesc} \n\n" +
                                $"Kollien lukumäärä: {totalPkgCounts}\n\n";

                            // Adds the validation text from CheckVisitExceptionCorrect when it
                            // reports the exception as not correct.
                            if (!jsonException2Ok)
                            {
                                txt = txt + $"{jsonException2WrongText}\n\n";
                            }

                            // The presence check is on NextAttemptDate, but the printed value is
                            // NextAttemptDateTxt.
                            if (jsonException.NextAttemptDate != null)
                            {
                                txt = txt + $"Seuraava toimitusyritys: {jsonException.NextAttemptDateTxt}\n\n";
                            }
                        }
                    }
                    else
                    {
                        // With no exception description yet, the text asks for an exception to be
                        // entered on the previous view.
                        txt = $"Syötä poikkeus käynnille edellisellä näkymällä \n\n" +
                            $"Kollien lukumäärä: {totalPkgCounts}\n\n";
                    }
                }
                else 
                {
                    txt = $"Valitse onko purku onnistunut";
                }

                // Views may only be changed on the UI thread, and this method is also reached from
                // the background task started in UnloadSummaryInit.
                Utils.GetActiveActivity().RunOnUiThread(() =>
                {
                    TextViewSummary.Text = txt;
                });
            }


            /// <summary>
            /// Ready runs its checks in order: delivery date, browsing mode, signature mode,
            /// rejects, loads, delivery fields, visit exception and outstanding scans. A failing
            /// check returns early, usually with an alert. The button is then re-enabled by the
            /// delayed enable or by dialog callbacks.
            /// </summary>
            private void BtnReady_Click(object sender, EventArgs e)

            {
                var btn = (Button)sender;
                // Disabling the button before any check keeps a quick second tap from starting a
                // second unload flow; EnableDoneBtnWithDelay turns it back on later.
                BtnReady.Enabled = false;

                EnableDoneBtnWithDelay();

                if (!CheckValidReceiverWantsAnotherDeliveryDate()) return;

                
                // Copied before any branch, so DoUnloadAction later reads the action event from
                // PVisit.
                this.VisitMngr.PVisit.ActionEvent = this.VisitMngr.ActionEvent;

                if (SelectedRouteFragment.BrowsingMode)
                {
                    WizardFragment.Current.Activity.OnBackPressed();
                    return;
                }

                // With the shared mode ReturnToSign, the click goes to the signature step instead
                // of finishing.
                if (UnloadDoneButtonMode == DoneButtonMode.ReturnToSign)
                {
                    OpenSignatureActivity();

                    return;
                }

                var route = SelectedRouteFragment.Current.FragmentManager.FindFragmentByTag("selectedRouteFragment") as SelectedRouteFragment;

                // Runs before the scan-need check below, so flags cleared for rejected packages
                // are in place when scans are counted.
                CheckRejects();

                // If CheckAllLoadsAreDone returns false, the flow stops here, and the button stays
                // disabled until the delayed enable.
                if (!this.VisitMngr.CheckAllLoadsAreDone(this.VisitMngr.PVisit)) { return; }

                Utils.HideSoftKeyboard(btn, WizardFragment.Current.Activity);

                // The visit's package list is replaced by all packages, each given the task
                // "drop", so unplanned packages added while scanning go out with the visit.
                this.VisitMngr.PVisit.Packages = this.VisitMngr.GetAllPkgs();
                this.VisitMngr.PVisit.Packages.ForEach(p => p.Task = "drop");

                if (EnsureAcknowledgementAsync()) return;

                var exception = this.VisitMngr.GetVisitException();

                // Planned scans are only required when the visit has no exception; with an
                // exception, the exception check below applies instead.
                var unloadScanNeeded = (exception == null && RouteScanNeed.Instance.NeedsPlannedScannings(this.VisitMngr.PVisit, ScanMode.Unload));
                
                if (this.VisitMngr.UnloadSuccesfull == true)
                {
                    // Each missing delivery field stops the flow with its own alert.
                    // UnloadDeliveryTypeObj is only dereferenced after the type text is known to
                    // be present.
                    if (string.IsNullOrWhiteSpace(this.VisitMngr.UnloadDeliveryType))
                    {
                        ShowAlert("Toimitustapa puuttuu");
                        return;
                    } 
                    else if(this.VisitMngr.UnloadDeliveryTypeObj.needPlacement 
                        && string.IsNullOrWhiteSpace(this.VisitMngr.UnloadDeliveryPlaceType))
                    {
                        ShowAlert("Jättöpaikka puuttuu");
                        return;
                    }
                    else if(this.VisitMngr.UnloadDeliveryTypeObj.needSignature
                        && !this.VisitMngr.SignatureGiven())
                    {
                        ShowAlert("Allekirjoitus puuttuu, palaa toimitustapaan ja anna allekirjoitus valitsemalla allekirjoitus toimitustapa tai valitse joku muu toimitustapa");
                        return;
                    }
                }


                // A valid exception clears every package's unload-scanned flag before the unload;
                // an invalid one shows the text returned by CheckVisitExceptionCorrect and stops.
                if (exception != null)
                {
                    var (unloadVisitExceptionOK, unloadVisitExceptionText) = this.VisitMngr.CheckVisitExceptionCorrect();
                    if (unloadVisitExceptionOK)
                    {
                        RemoveAnyScanns();
                    }
                    else
                    {
                        ShowAlert(unloadVisitExceptionText);
                        return;
                    }
                }

                // With no scans needed, the flow goes straight to the unload confirmation.
                // Otherwise a dialog shows the outstanding count and offers scanning or entering
                // exceptions.
                if (!unloadScanNeeded)
                {
                    DoUnloadAction(SelectedRouteFragment.Current);
                }
                else
                {
                    var neededPkgScans = RouteScanNeed.Instance.GetStillNeededScans(this.VisitMngr.PVisit, ScanMode.Unload);

                    var routA = (RoutesActivity)WizardFragment.Current.Activity;
                    // The localized template is formatted with the number of packages still
                    // needing a scan.
                    var msg = String.Format(routA.GetString(R.String.Unload_scan_packages), neededPkgScans.Count);
                    var dialogF = new QuestionFragment(title: "Purku", message: msg,
                        relevantOptions: new Dictionary<string, Action>() 
                        {
                            { "Skannaa", () =>
                                {
                                    routA.Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - Resume scanning");
                                    
                                    // Pager index 1 is the scanning tab; the exceptions tab is
                                    // found by name, as a failed delivery's list has it at 1.
                                    // Choosing "Skannaa" leaves Ready disabled until the delayed
                                    // enable runs.
                                    WizardFragment.Current.Viewpager.SetCurrentItem(1, true);
                                } },
                            { "Syötä poikkeama(t)", () =>
                                { 
                                    routA.Log(CalvaTo.NLog.Level.TRACE, "SelectedRouteFragment - Add exceptions chosen");
                                    
                                    WizardFragment.Current.Viewpager.SetCurrentItem(WizardFragment.Current.Adapter.Phases.FindIndex(p => p.Name == "Poikkeamat"), true);
                                    // Unlike "Skannaa", this choice re-enables Ready at once;
                                    // cancelling the dialog also re-enables it.
                                    this.BtnReady.Enabled = true;
                                } } },
                        actionAfterCancellation: () => { this.BtnReady.Enabled = true; return false; });

                    // The dialog is shown through the activity's support fragment manager under
                    // the tag "questionFragment".
                    var trans = routA.SupportFragmentManager.BeginTransaction();
                    dialogF.Show(trans, "questionFragment");

                }
            }

            /// <summary>
            /// Returns false with an alert when a visit exception exists, its last sub-exception
            /// code is "2030" and no next-attempt date text is set; otherwise returns true.
            /// </summary>
            private bool CheckValidReceiverWantsAnotherDeliveryDate()
            {
                var (unloadVisitExceptionDesc, jsonException, lastSubException) = this.VisitMngr.GetVisitExceptionDesc(FOR_ROUTE_VISIT | FOR_DROP);
                if (!string.IsNullOrEmpty(unloadVisitExceptionDesc) 
                    && lastSubException.Code == "2030" 
                    && string.IsNullOrWhiteSpace(jsonException.NextAttemptDateTxt))
                {
                    ShowAlert("Valitse toimituspäivämäärä edellisellä välilehdellä");
                    return false;
                } 
                return true;
            }

            /// <summary>
            /// Clears UnloadScanned on every package of the visit; BtnReady_Click calls this only
            /// after the visit exception passes CheckVisitExceptionCorrect.
            /// </summary>
            private void RemoveAnyScanns()
            {
                foreach (var visitPackage in this.VisitMngr.PVisit.Packages)
                {
                    visitPackage.UnloadScanned = false;
                }               
            }

            /// <summary>
            /// Asks for confirmation through SelectedRouteFragment.AskToConfirmUnload. Confirming
            /// runs the async callback, and cancelling re-enables Ready.
            /// </summary>
            private void DoUnloadAction(SelectedRouteFragment selectedRouteFrag, bool overFlowVisit = false)
            {
                FragmentManager fragMg = SelectedRouteFragment.Current.FragmentManager;
                SelectedRouteFragment.AskToConfirmUnload(selectedRouteFrag.GetAct(),
                                                    this.VisitMngr.PVisit, selectedRouteFrag.SelectedRoute, 0, async () =>
                                                    {
                                                        // For a LASTAUSPURKU visit the unload is marked
                                                        // done. If loading is also done, the place is
                                                        // reported as visited; otherwise
                                                        // UpdateLoadUnloadVisit decides.
                                                        if (this.VisitMngr.PVisit.ActionEvent == ActionEvent.LASTAUSPURKU)
                                                        {
                                                            this.VisitMngr.PVisit.IsUnloadDone = true;

                                                            if (this.VisitMngr.PVisit.IsUnloadDone == true && this.VisitMngr.PVisit.IsLoadDone == true)
                                                            {
                                                                // The visit is saved and removed only when the
                                                                // visited request returns true; the wizard is popped
                                                                // from the back stack either way.
                                                                if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(this.VisitMngr.PVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                                                {
                                                                    selectedRouteFrag.SaveAndRemoveSelectedVisit(this.VisitMngr.PVisit);
                                                                }

                                                                fragMg.PopBackStack();

                                                                return;
                                                            }

                                                            // The yes action only leaves the wizard; the no
                                                            // action reports the place as visited and then
                                                            // leaves.
                                                            selectedRouteFrag.UpdateLoadUnloadVisit(this.VisitMngr.PVisit, null,
                                                                yesAction: () => { fragMg.PopBackStack(); },
                                                                noAction: () =>
                                                                {
                                                                    if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(this.VisitMngr.PVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                                                    {
                                                                        selectedRouteFrag.SaveAndRemoveSelectedVisit(this.VisitMngr.PVisit);
                                                                    }

                                                                    fragMg.PopBackStack();

                                                                    return;
                                                                });
                                                            return;
                                                        }

                                                        // For other action events the wizard is popped first
                                                        // and the visited request is sent afterwards, the
                                                        // reverse of the order in the branch above.
                                                        fragMg.PopBackStack();

                                                        if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(this.VisitMngr.PVisit, selectedRouteFrag.SelectedRoute, selectedRouteFrag.GetAct()))
                                                        {
                                                            selectedRouteFrag.SaveAndRemoveSelectedVisit(this.VisitMngr.PVisit);
                                                        }
                                                    }, () => { BtnReady.Enabled = true; });
            }

            #region Acknowledgement
            bool EnsureAcknowledgementAsync()
            {
                return false;
            }
            #endregion Acknowledgement
            /// <summary>
            /// Collects the drop exception types flagged RejectScan and the visit's exceptions with
            /// those codes. Each unload-scanned planned package in this drop visit's route pair
            /// that has such an exception loses its scan flag. Affected identities are shown
            /// together in one dialog, comma-separated.
            /// </summary>
            private void CheckRejects()
            {
                bool removedSignal = false;

                List<SubException> vseEvents = Utils.GetExceptions(FOR_DROP);
                var rejectTypeCodes = vseEvents.Where(et => et.RejectScan).Select(et => et.Code);

                var jsonVisitPair = SelectedRouteFragment.Current.SelectedRoute.VisitPairs
                    .FirstOrDefault(vp => vp.dropVisitId == this.VisitMngr.PVisit.VisitId);

                var rejectExceptionEvents = this.VisitMngr.PVisit.Exceptions?.Where(ex => rejectTypeCodes.Contains(ex.Code));

                // A null exception list becomes an empty one, so the per-package lookups below
                // simply find nothing.
                if (rejectExceptionEvents == null)
                    rejectExceptionEvents = new List<JsonException>();


                // Works on the planned packages of the route's visit pair, not on PVisit.Packages.
                var plannedWithScanNeeded = jsonVisitPair.planPkgs.Where(pp => pp.UnloadScanned);

                var statusUpdateRejectMessage = new List<string>();

                foreach (var su in plannedWithScanNeeded)
                {
                    if (rejectExceptionEvents.Where(re => re.PackageIdent == su.PackageIdentity).FirstOrDefault() != null)
                    {
                        su.UnloadScanned = false;
                        removedSignal = true;
                        statusUpdateRejectMessage.Add(su.PackageIdentity);
                    }
                }

                if (removedSignal)
                {
                    var msgTemplate = WizardFragment.Current.Activity.Resources.GetString(R.String.rejected_events_msg);
                    var msg = String.Format(msgTemplate, string.Join(',', statusUpdateRejectMessage));
                    

                    // The dialog is started on the UI thread and not awaited, so CheckRejects
                    // returns and BtnReady_Click goes on without waiting for the user to press OK.
                    WizardFragment.Current.Activity.RunOnUiThread(() =>
                    {
                        AsyncOkDialog.ShowAsync(WizardFragment.Current.Activity, msg).ConfigureAwait(false);
                    });
                }
            }

            private void OpenSignatureActivity()
            {
               

            }
        }
    }
}
