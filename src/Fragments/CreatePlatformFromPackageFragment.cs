/*
 * Lets a terminal user create a unit load from one parcel barcode, taken either from a single-shot
 * scan or from the static Code preset by the caller, and then print its label. The static Mode,
 * read once in OnViewCreated, decides which click handler the main button gets. Either path ends
 * in HandleSingleShotBarcode, which runs SearchBarcode and MakeNewUnitloadRequest on thread-pool
 * tasks and passes their results through callbacks. BarCodeInfo carries the parcel lookup result,
 * the chosen package type and the created unit load code between these steps and into the label
 * printing.
 */
using AndroidX.Fragment.App;
using CalvaTo.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using ThreadTask = System.Threading.Tasks.Task;
using Android.OS;
using Android.Views;
using Android.Widget;
using Timer = System.Timers.Timer;
using Array = System.Array;
using System.Net;
using Android.App;
using Android.Content;
using CalvaTo.JsonModels;
using CalvaTo.utils;
using Newtonsoft.Json;

namespace CalvaTo.Fragments
{
    internal class CreatePlatformFromPackageFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Read from the hosting TerminalActivity in OnViewCreated, so it is null before the view
        /// exists.
        /// </summary>
        ITerminalManager terminalManager;
        TerminalActivity terminalActivity;

        /// <summary>
        /// Chooses how the main button behaves: Scann starts a barcode scan, UseCode builds the
        /// unit load straight from Code.
        /// </summary>
        public enum CreateMode
        {
            Scann,
            UseCode
        }
        /// <summary>
        /// Static, so it is shared by every instance; the caller must set it (and Code for UseCode)
        /// before the view is created, because OnViewCreated reads it only once.
        /// </summary>
        public static CreateMode Mode { get; set; }
        public static string Code { get; set; }
        public TextView TrmCreateunitloadTextviewPackagetypetitle { get; set; }
        public EditText TrmCreateunitloadEdittextPackagetype { get; set; }
        public Button BtnScanning { get; set; }
        public ScrollView ScrollView1 { get; set; }
        public LinearLayout RouteChainsContainer { get; set; }
        public ProgressBar ProgressBarCreatePlatformRoutes { get; set; }
        public TextView TextViewRouteChainsContainerEmptyList { get; set; }
        public Button BtnReturn { get; private set; }

        private JsonPackageType selectedPackageType;
        /// <summary>
        /// Set only by the package type picker, and kept on the fragment so OnStart can refill the
        /// text field after the view is recreated.
        /// </summary>
        public JsonPackageType SelectedPackageType { get => selectedPackageType; set => selectedPackageType = value; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            // These are process-wide static events, so each handler added here must be removed in
            // OnDestroy; otherwise the static event keeps this fragment alive and logs once more
            // for every fragment created.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            base.OnCreate(savedInstanceState);
        }

        public override void OnDestroy()
        {
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            base.OnDestroy();
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Android.Util.Log.Debug("TaskScheduler_UnobservedTaskException", "unhandled");
        }

        private void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            Android.Util.Log.Debug("CurrentDomain_UnhandledException", "unhandled");
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.trm_create_platform_from_scan_layout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            terminalManager = ((TerminalActivity)Activity).terminalManager;
            terminalActivity = (TerminalActivity)Activity;

            // Initialize
            TrmCreateunitloadTextviewPackagetypetitle = view.FindViewById<TextView>(Resource.Id.TrmCreateunitloadTextviewPackagetypetitle);
            TrmCreateunitloadEdittextPackagetype = view.FindViewById<EditText>(Resource.Id.TrmCreateunitloadEdittextPackagetype);
            BtnScanning = view.FindViewById<Button>(Resource.Id.create_platform_from_scan_barcode_button);

            ScrollView1 = view.FindViewById<ScrollView>(Resource.Id.isoreitti_scroll_view);
            RouteChainsContainer = view.FindViewById<LinearLayout>(Resource.Id.route_chains_container);
            ProgressBarCreatePlatformRoutes = view.FindViewById<ProgressBar>(Resource.Id.ProgressBarCreatePlatformRoutes);
            TextViewRouteChainsContainerEmptyList = view.FindViewById<TextView>(Resource.Id.TextViewRouteChainsContainerEmptyList);
            BtnReturn = view.FindViewById<Button>(Resource.Id.tl_btn_return);

            // Tapping the field opens a picker list instead of typing.
            TrmCreateunitloadEdittextPackagetype.Touch += EditTextSelectedPackageType_OnTouch;
  
            
            // In UseCode mode the scan button becomes a create button and the return button is
            // shown; in scan mode the return button is hidden and never wired.
            if(Mode == CreateMode.UseCode)
            {
                BtnReturn.Visibility = ViewStates.Visible;
                BtnScanning.Text = "Luo kuljetusyksikkö";
                BtnScanning.Click += BtnCreateFromCode;
                BtnReturn.Click += BtnReturn_Click;
            }
            else
            {
                BtnReturn.Visibility = ViewStates.Gone;
                BtnScanning.Click += BtnScanning_Click;
            }

            

            base.OnViewCreated(view, savedInstanceState);

        }
        private void BtnReturn_Click(object sender, EventArgs e)
        {
            // Goes back first and then disposes this fragment's managed wrapper, so nothing should
            // touch the fragment after this handler.
            Activity.OnBackPressed();
            Dispose();
        }
        private void BtnCreateFromCode(object sender, EventArgs e)
        {
            // Uses the static Code preset by the caller, so the flow is the same as after a
            // successful scan.
            HandleSingleShotBarcode(Code);
        }

        private void EditTextSelectedPackageType_OnTouch(object? sender, View.TouchEventArgs e)
        {
            // A touch delivers down, move and up events; reacting only to Up opens the picker once
            // per tap.
            if (e.Event?.Action != MotionEventActions.Up) return;
            var listToSelect = TrmUnitLoadMngr.GetPkgTypes();
            // The list can be null until the package types have been fetched (see OnStart), and
            // then the tap does nothing.
            if (listToSelect == null) return;
            var selFragment = new ListViewSelectFragment<JsonPackageType>(terminalActivity.GetString(Resource.String.textTrmWorkUnitLoadPlatformType));
            terminalActivity.GetListSelection(this, selFragment, listToSelect, (pt) =>
            { 
                SelectedPackageType = pt; 
                TrmCreateunitloadEdittextPackagetype.Text = SelectedPackageType.Name;
            });
            
        }

        private void BtnScanning_Click(object? sender, EventArgs e)
        {
            // A package type must be chosen before scanning, because it is copied into the
            // BarCodeInfo that the unit load request and the label use.
            if(selectedPackageType == null)
            {
                Toast.MakeText(Activity, Context.Resources.GetString(Resource.String.alert_packagetypenotchosen), ToastLength.Long).Show();
                return;
            }
            
            // The activity calls this callback once with the scanned text; it must be set before
            // the scan starts.
            terminalActivity.SingleShotAction = HandleSingleShotBarcode;

            terminalActivity.MngrScannBarcode(GetString(Resource.String.text_scan_barcode), scanMode: TerminalActivity.EScanMode.None, scanSeq: TerminalActivity.ScanSequence.SingleShot);
        }

        /// <summary>
        /// Looks up the parcel, asks the user to confirm, creates the unit load and prints its
        /// label. It is also re-registered as the scan callback whenever the flow should restart
        /// with a new scan.
        /// </summary>
        private void HandleSingleShotBarcode(string barCode)
        {
            if (BarCodeValidator.IsTNTOyBarCode(barCode))
            {
                // For barcodes accepted by IsTNTOyBarCode only the 11 characters from index 4 are
                // kept; for example "ABCD12345678901XY" becomes "12345678901".
                barCode = barCode.Substring(4, 11);
            }
                
            SearchBarcode(barCode, (BarCodeInfo barCodeInfo) =>
            {
                // OrderFound is false in two cases that Status tells apart: a null Status means
                // the lookup returned OK but found no parcel, and closing that dialog starts a new
                // scan; a non-null Status is the HTTP error code, and its dialog ends the flow.
                if (barCodeInfo.OrderFound == false)
                {
                    if (barCodeInfo.Status == null)
                    {
                        ErrorDialogClass.ShowErrorDialog(terminalActivity, "Lähetystä ei löydy. Kuljetusyksikköä ei voida muodostaa", null, (s, e) => 
                        {
                            terminalActivity.SingleShotAction = HandleSingleShotBarcode;
                            terminalActivity.MngrScannBarcode(GetString(Resource.String.text_scan_barcode), scanMode: TerminalActivity.EScanMode.None, scanSeq: TerminalActivity.ScanSequence.SingleShot);
                        });
                        return;
                    }

                    ErrorDialogClass.ShowErrorDialog(terminalActivity, $"Virhe tietojen haussa {barCodeInfo.Status}. Kuljetusyksikköä ei voida muodostaa", null, (s, e) => { });
                    return;
                }

                // Shows the delivery place and asks for confirmation. If the parcel already
                // belongs to a unit load, an error is shown instead, and because no dismiss
                // handler is passed, the flow stops there.
                barCodeInfo.AskForPlatformQuestion(terminalActivity, (bool createUnitLoad) =>
                {
                    if (createUnitLoad)
                    {
                        MakeNewUnitloadRequest(barCodeInfo, 
                        (res) => 
                        {
                            if (res.success)
                            {
                                // The package type is written again so that the label uses the
                                // selection current when the request returned.
                                barCodeInfo.PackageType = SelectedPackageType;
                                barCodeInfo.UnitLoadCode = res.unitLoad;
                                AddUnitLoadToRecents(barCodeInfo);
                                terminalActivity.terminalManager.PrintUnitLoadLabelFrom(terminalActivity, barCodeInfo);
                            }
                            else
                            {
                                // Conflict gets its own message; every other failure status uses
                                // the general message.
                                var err = (res.status == HttpStatusCode.Conflict) ? $"Virhe tietojen lähetyksessä {res.status}. Kyseistä kollia ei voida liittää uuteen kuljetusyksikköön" : $"Virhe tietojen lähetyksessä {res.status}. Kuljetusyksikköä ei voida muodostaa";
                                ErrorDialogClass.ShowErrorDialog(terminalActivity, err, null, (s, e) => { });
                            }
                        }
                        );
                    }
                    else
                    {
                        // A "no" answer goes straight back to scanning the next barcode.
                        terminalActivity.SingleShotAction = HandleSingleShotBarcode;
                        terminalActivity.MngrScannBarcode(terminalActivity.GetString(Resource.String.text_scan_barcode), scanMode: TerminalActivity.EScanMode.None, scanSeq: TerminalActivity.ScanSequence.SingleShot);
                    }
                });
            });
        }

        private void AddUnitLoadToRecents(BarCodeInfo barCodeInfo)
        {
            terminalActivity.terminalManager.AddNewUnitLoadV2(barCodeInfo);
        }
        
        private void MakeNewUnitloadRequest(BarCodeInfo barCodeInfo, Action<(bool success, HttpStatusCode status, HttpResponseMessage errorMsg, string? unitLoad)> handleResult)
        {
            // Runs on a thread-pool thread, so handleResult is called off the UI thread. If an
            // exception is thrown, it goes to HandleWebReqExp and handleResult is never called.
            ThreadTask.Run(async () => 
            {
                try
                {
                    var (mesg, newUnitLoads, placesOfDelivery, reqMsg) = await BackendManager.NewUnitLoad(barCodeInfo);
                    // Only 200 OK counts as success. unitLoad is the unitLoadIdent of the first
                    // returned unit load, or null when the list is empty.
                    bool success = mesg == HttpStatusCode.OK;
                    handleResult.Invoke((success, mesg, reqMsg, newUnitLoads.FirstOrDefault()?.unitLoadIdent));
                }
                catch (Exception e)
                {
                    Utils.HandleWebReqExp(e, true);
                }
            });
        }

        private void SearchBarcode(string barCode, Action<BarCodeInfo> handleResult)
        {
            // Runs on a thread-pool thread, and handleResult is called off the UI thread. If an
            // exception is thrown, handleResult is never called.
            ThreadTask.Run(async () =>
            {
                try
                {
                    var (status, resp, errorMsg) = await BackendManager.GetParcel(barCode);
                    // OrderFound starts as true, but both branches below overwrite it, so callers
                    // always see the lookup's own answer.
                    var barCodeInfo = new BarCodeInfo() { OrderFound = true };
                    if (status == HttpStatusCode.OK)
                    {
                        barCodeInfo.Barcode = barCode;
                        barCodeInfo.OrderFound = resp.foundParcel;

                        if (resp.foundParcel)
                        {
                            barCodeInfo.PackageType = SelectedPackageType;
                            barCodeInfo.RespMsg = resp;
                            // The null-conditional reads leave all delivery place fields null when
                            // the response has no deliveryPlace.
                            barCodeInfo.Id = resp.deliveryPlace?.id;
                            barCodeInfo.PlaceOfDeliveryName = resp.deliveryPlace?.name;
                            barCodeInfo.StreetAddress = resp.deliveryPlace?.streetaddress;
                            barCodeInfo.ZIP_Code = resp.deliveryPlace?.postCode;
                            barCodeInfo.Post = resp.deliveryPlace?.branch;
                        }
                    }
                    else
                    {
                        // Barcode stays unset on this path; Status is set only here, which is how
                        // HandleSingleShotBarcode tells an HTTP error from a parcel that was not
                        // found.
                        barCodeInfo.OrderFound = false;
                        barCodeInfo.Status = status;
                        barCodeInfo.ErrorMsg = errorMsg;
                    }

                    handleResult(barCodeInfo);
                }
                catch (Exception e)
                {
                    Utils.HandleWebReqExp(e, true);
                }
            }); 
        }
        private void ShowProgress(bool state)
        {
            // Marshals to the UI thread, so progress callbacks from background tasks can call this
            // directly.
            Activity.RunOnUiThread(() =>
            {
                if (state)
                {
                    ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Visible;
                    ProgressBarCreatePlatformRoutes.Animate();
                }
                else
                    ProgressBarCreatePlatformRoutes.Visibility = ViewStates.Invisible;
            });
        }

        public override void OnStart()
        {
            ShowProgress(false);
            
            // The package type list is refreshed in the background only when arriving from these
            // two fragments (names compared case-insensitively), and fetch errors are ignored. The
            // picker therefore returns early until the list is available.
            if(terminalActivity.PreviousFragmentName.Equals("TerminalWorkFragment", StringComparison.OrdinalIgnoreCase) || terminalActivity.PreviousFragmentName.Equals("PackageReceivingFragment", StringComparison.OrdinalIgnoreCase))
            {
                ThreadTask.Run(async () =>
                {
                    try
                    {
                        await TrmUnitLoadMngr.Instance.FetchPackageTypesAsync((b) => { }, false);
                    }
                    catch (Exception)
                    {
                    }
                    
                });
            }
            // Restores the field from the kept selection, because a recreated view starts empty.
            TrmCreateunitloadEdittextPackagetype.Text = SelectedPackageType != null ? SelectedPackageType.Name : "";

            base.OnStart();
        }

    }

    /// <summary>
    /// Carries one parcel's lookup result together with the user's choices and the created unit
    /// load code. It is filled by SearchBarcode or by the route fragment, and then used by the unit
    /// load request, the recents list and label printing.
    /// </summary>
    public class BarCodeInfo
    {
        public JsonPlace SelectedTerminal { get; set; } = null;
        public JsonConstantRoute SelectedConstantRoute { get; set; } = null;
        public JsonSitting SelectedSitting { get; set; } = null;
        public bool OrderFound { get; set; } = false;
        public string Barcode { get; set; }
        public ResponseModelGetParcel RespMsg { get; set; } = null;
        public int? Id { get; set; } = null;
        public string PlaceOfDeliveryName { get; set; } = null;
        public string StreetAddress { get; set; } = null;
        public string ZIP_Code { get; set; } = null;
        public string Post { get; set; } = null;
        public JsonPackageType PackageType { get; set; } = null;
        public HttpResponseMessage ErrorMsg { get; internal set; }
        /// <summary>
        /// Null when the parcel lookup returned OK; otherwise it is the failing HTTP status.
        /// </summary>
        public HttpStatusCode? Status { get; internal set; }
        public string UnitLoadCode { get; internal set; } = null;
        public string ServicePhoneTxt { get; internal set; } = null;

        /// <summary>
        /// Precondition: RespMsg must be set, so only call this after a successful lookup, and
        /// context must be an Activity. dismissHander runs only when the already-attached error
        /// dialog is closed; handleAnswer gets the yes/no answer.
        /// </summary>
        public void AskForPlatformQuestion(Context context, Action<bool> handleAnswer, Action dismissHander = null)
        {
            var question = CreatePlatformQuestion();
            var notification = CreateAlreadyAttachedNotification(RespMsg.expectedParcels);
            if (notification != null)
            {
                ErrorDialogClass.ShowErrorDialog((Activity)(FragmentActivity)context, notification, null, (s, e) => { dismissHander?.Invoke(); });
                return;
            }
            ((Activity)context).RunOnUiThread(async () =>
            {
                var task = AsyncYesNoDialog.ShowAsync(context, "Lähetys toimituspaikkaan", question);
                // The continuation has no scheduler given, so handleAnswer should not count on
                // running on the UI thread.
                await task.ContinueWith((task) => { handleAnswer(task.Result); });
            });
        }

        /// <summary>
        /// Returns a message when the expected parcel whose parcelIdent equals Barcode already has
        /// a unitLoadIdent; returns null when the list is null, has no such parcel, or the parcel
        /// has no unit load.
        /// </summary>
        private string? CreateAlreadyAttachedNotification(List<Expectedparcel> expectedParcels)
        {
            if (expectedParcels != null)
            {
                var barcOfPkg = expectedParcels.FirstOrDefault(ep => ep.parcelIdent == Barcode);
                if (barcOfPkg != null && barcOfPkg.unitLoadIdent != null)
                {
                    return $"Skannattu paketti on jo kiinnitetty kuljetusyksikköön: {barcOfPkg.unitLoadIdent}. Yksikköä ei luoda.";
                }
            }
            return null;
        }

        internal string CreatePlatformQuestion()
        {
            // String.Join writes null fields as empty strings; for example name "A", street "B",
            // no ZIP and post "C" give "A\nB\n\nC", followed by a blank line and the question.
            return $"{String.Join("\n", new string[] { PlaceOfDeliveryName, StreetAddress, ZIP_Code, Post })}\n\nMuodostetaanko  kuljetusyksikkö?"; ;
        }

        public override string ToString()
        {
            return String.Join("\n", new string[] { PlaceOfDeliveryName, StreetAddress, ZIP_Code, Post });
        }
    }
}
